// Stand-in for the app's Android head services: ISave (saves the file in the phone's storage,
// reports its path on "PDFData" and shows it in the app's own PDF viewer page) and
// IBiometricAuthenticateService (the fingerprint sensor, read with the phone's `finger` command).
using System.IO;
using System.Threading.Tasks;
using IxviNor.Settings;
using IxviNor.Views;
using Push;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Phone
{
    sealed class SaveAndroid : ISave
    {
        public void SaveAndView(string filename, string contentType, MemoryStream stream)
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, filename);
            File.WriteAllBytes(path, stream.ToArray());
            MessagingCenter.Send<Application, string>(Application.Current, "PDFData", path);
            var viewer = new SolneTroPDFViewer(path);
            if (Shell.Current != null)
                Shell.Current.Navigation.PushAsync(viewer);
            else
                Application.Current.MainPage.Navigation.PushModalAsync(viewer);
        }
    }

    sealed class FingerprintSensor : IBiometricAuthenticateService
    {
        public static bool Enrolled;
        public static bool Listening;

        public bool fingerprintEnabled() => Enrolled;

        /// <summary>Starts the sensor; the result comes later as the "Auth" message.</summary>
        public Task<bool> AuthenticateUserIDWithTouchID()
        {
            Listening = true;
            return Task.FromResult(true);
        }

        public string GetAuthenticationType() => Enrolled ? "TouchId" : "None";

        public static void Read(bool enrolledFinger)
        {
            if (!Listening)
                return;
            // A finger the phone does not know leaves the sensor waiting for another try.
            Listening = !enrolledFinger;
            MessagingCenter.Send<string>("Auth", enrolledFinger ? "Success" : "Fail");
        }
    }
}
