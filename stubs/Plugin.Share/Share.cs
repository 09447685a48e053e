// Stand-in for Xam.Plugin.Share: hands the message to the phone's share sheet
// (the Xamarin.Essentials stand-in, which the phone stand-in hears).
using System.Threading.Tasks;
using Plugin.Share.Abstractions;

namespace Plugin.Share.Abstractions
{
    public class ShareMessage
    {
        public string Title { get; set; }
        public string Text { get; set; }
    }

    public interface IShare
    {
        Task<bool> Share(ShareMessage message);
    }
}

namespace Plugin.Share
{
    public static class CrossShare
    {
        public static IShare Current { get; } = new ShareSheet();

        class ShareSheet : IShare
        {
            public async Task<bool> Share(ShareMessage message)
            {
                await Xamarin.Essentials.Share.RequestAsync(new Xamarin.Essentials.ShareTextRequest { Title = message.Title, Text = message.Text });
                return true;
            }
        }
    }
}
