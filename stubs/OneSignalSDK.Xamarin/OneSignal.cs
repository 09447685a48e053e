// Stand-in for OneSignalSDK.Xamarin (push messaging, a sign-in service not rebuilt here): Initialize
// gives this phone a push subscription whose user id is kept in the phone's data folder, as the
// real SDK keeps its player id; before Initialize the id is null.
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace OneSignalSDK.Xamarin
{
    public class PushSubscriptionState
    {
        public string userId { get; internal set; }
    }

    public class OneSignal
    {
        /// <summary>The SDK of the running app; the phone stand-in makes a new one at each start.</summary>
        public static OneSignal Default { get; set; } = new OneSignal();

        public PushSubscriptionState PushSubscriptionState { get; } = new PushSubscriptionState();

        public void Initialize(string appId)
        {
            var file = Path.Combine(FileSystem.AppDataDirectory, "onesignal-user-id");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(FileSystem.AppDataDirectory);
                File.WriteAllText(file, Guid.NewGuid().ToString());
            }
            PushSubscriptionState.userId = File.ReadAllText(file).Trim();
            Devices.Use("push", $"subscribed to app {appId} as {PushSubscriptionState.userId}");
        }

        public Task<bool> PromptForPushNotificationsWithUserResponse() => Task.FromResult(PushSubscriptionState.userId != null);
    }
}
