/*
 * Asks a remote access-code service for an exit code for the stored estate and phone number, shows
 * the returned code, and saves the service's message in Preferences under "Codes" so the share
 * button can send it later. A loading animation runs during the request and is hidden on every
 * path. Failures are sorted by exception message into maintenance or no-network alerts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Plugin.Share;
using Plugin.Share.Abstractions;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExitCodePage : ContentPage
    {
        /// <summary>
        /// Shape of the JSON reply; property names must match the response keys for JsonConvert to
        /// fill them.
        /// </summary>
        public class Code
        {
            public Boolean result { get; set; }
            public string authcode { get; set; }
            public Boolean exitCode { get; set; }
            public string message { get; set; }
        }
        public ExitCodePage()
        {
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);
            // Not awaited because getcode is async void, so the constructor returns before the
            // request finishes and all errors are handled inside getcode.
            getcode();
        }
        private async void Home_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }
        void ShareExitCode(object sender, EventArgs e)
        {
            // Shares whatever the last getcode call saved, or the text "null" if none has
            // completed.
            string msg = Preferences.Get("Codes", "null");
            _ = CrossShare.Current.Share(new ShareMessage
            {
                Title = "Access Code",
                Text = msg
            });
        }
        /// <summary>
        /// Visibility and animation are switched together so the indicator never animates while
        /// hidden.
        /// </summary>
        void EpLoadingV(bool state)
        {
            EPloading.IsVisible = state;
            EPloading.IsAnimationPlaying = state;
        }
        async void getcode()
        {
            try
            {
                string username = Preferences.Get("UserName", "No Account Linked to this device, Please sign up using your cell phone number.");
                string estate = Preferences.Get("SignleEstateKW", "null");
                HttpClient client = new HttpClient();
                EpLoadingV(true);
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // The query asks for an exit code with entries=0 and exit=1; if a preference is
                // unset, its default text is sent as the value.
                var responseCodeExit = await client.GetStringAsync("https://accesscodes.example/api2/access/code-request?estate=" + estate + "&entries=0" + "&exit=1" + "&tel=" + username);

                Code code = JsonConvert.DeserializeObject<Code>(responseCodeExit);
                // Saved before result is checked, so a failure message also becomes the shared
                // text.
                Preferences.Set("Codes", code.message);

                if (code.result == true)
                {
                    ExitCode.Text = code.authcode;
                    EpLoadingV(false);
                }
                else
                {
                    // On failure the label keeps its earlier text and no alert is shown.
                    EpLoadingV(false);
                }
            }
            catch (Exception Ex)
            {
                EpLoadingV(false);
                if (Ex.Message.Contains("Unable to resolve host") == true)
                {
                    // A failed DNS lookup is split by pinging a fixed address with a 2000 ms
                    // timeout: a reply means the device is online and the service is down.
                    Ping ping = new Ping();
                    PingReply reply = ping.Send("8.8.8.8", 2000);
                    if (reply.Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else
                    {
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }

                }
                // A 500 status from GetStringAsync surfaces as an exception whose message holds
                // this text; any other exception is swallowed after the loader is hidden.
                if (Ex.Message.Contains("Internal Server Error") == true)
                {
                    await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                }
            }
        }
    }
}
