/*
 * Fetches an exit code from the access portal as soon as the page is built, shows it, and lets the
 * user share it, share it with a stand location, or cancel it. The methods pass state through
 * Preferences: getcode stores the code under "Codes" and the portal's message under "CodeMessage",
 * the two share handlers read "CodeMessage", and CancelCode reads "Codes". getcode runs unawaited
 * from the constructor, so a button pressed before it finishes reads whatever an earlier run
 * stored, or the "null" default. Request failures are sorted into maintenance, no-network or
 * raw-exception alerts by matching the exception text.
 */
using System;
using System.Net.Http;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Plugin.Share;
using Plugin.Share.Abstractions;
using Xamarin.Essentials;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CodeDisplayExit : ContentPage
    {
        public CodeDisplayExit()
        {
            InitializeComponent();
            if (Device.RuntimePlatform == Device.iOS)
            {
                loading.Scale = 1.9;
            }
            // getcode is async void and not awaited, so the constructor returns at once and the
            // page appears while the request is in flight; its failures are caught inside it.
            getcode();

        }

        private void ShareExitCode(object sender, EventArgs e)
        {
            // If no code has been stored yet, this shares the literal text "null".
            string AccessCode = Preferences.Get("CodeMessage", "null");

            ShareMessage shareMessage = new ShareMessage();
            shareMessage.Title = "Access Code";
            shareMessage.Text = AccessCode;
            CrossShare.Current.Share(shareMessage);
        }

        private async void ShareCodeWithLocation(object sender, EventArgs e)
        {
                string User_Location = Preferences.Get("StandLocation", "No Found");

                // "No Found" is the default passed to Preferences.Get above, so it marks a stand
                // location that was never saved.
                if (User_Location.Equals("No Found"))
                {
                await DisplayAlert("Location not found", "Please set your stand location under 'My Profile' to use this feature", "Okay");
            }
                else
                {
                    string old_message = Preferences.Get("CodeMessage", "null");
                    string message = string.Empty;

                    // When the portal message already holds the link, the location is inserted in
                    // front of every occurrence of it; otherwise the location and link are
                    // appended. For example, "Code 4821 <link>" becomes "Code 4821 \n\rStand
                    // Location: Gate B\n\n<link>".
                    if (old_message.Contains("http://gatepass.example"))
                    {
                        message = old_message.Replace("http://gatepass.example", "\n\rStand Location: " + User_Location + "\n\nhttp://gatepass.example");
                    }
                    else
                    {
                        message = old_message + "\n\rStand Location: " + User_Location + "\n\nhttp://gatepass.example";
                    }

                    ShareMessage shareMessage = new ShareMessage();
                    shareMessage.Title = "Access Code";
                    shareMessage.Text = message;
                    await CrossShare.Current.Share(shareMessage);
                }

        }

        /// <summary>
        /// Reply shape deserialized from both the code-request and the code-cancel responses; a
        /// field missing from the JSON keeps its default, so result stays false.
        /// </summary>
        public class Code
        {
            public bool result { get; set; }
            public string authcode { get; set; }
            public bool exitCode { get; set; }
            public string message { get; set; }
        }

        private async void getcode()
        {

            try
            {
                // If no user name is stored, this long default text is what gets sent as the tel
                // value.
                string username = Preferences.Get("UserName", "No Account Linked to this device, Please sign up using your cell phone number.");
                string KW = Preferences.Get("SignleEstateKW", "null");
                int entries = 0;
                int exits = 1;

                HttpClient client = new HttpClient();
                loading.IsRunning = true;
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // The query sends entries=0 and exit=1 together with the estate and the user name.
                var response = await client.GetStringAsync("https://accessportal.example/api2/access/code-request?estate=" + KW + "&entries=" + entries + "&exit=" + exits + "&tel=" + username);

                var reply = JsonConvert.DeserializeObject<Code>(response);

                // Both values are stored before result is checked, so even a false result
                // overwrites the code and message that the share and cancel handlers read.
                Preferences.Set("Codes", reply.authcode);
                Preferences.Set("CodeMessage", reply.message);

                if (reply.result == true)
                {
                    ExitCode.Text = reply.authcode;
                    loading.IsRunning = false;
                }
                else
                {
                    // On a false result the label keeps its previous text and only the spinner
                    // stops.
                    loading.IsRunning = false;
                }

            }
            catch (Exception Ex)
            {
                loading.IsRunning = false;
                if (Ex.Message.Contains("Unable to resolve host"))
                {
                    // A ping that cannot even be sent means no network.
                    using Ping myPing = new Ping();
                    String host = "8.8.8.8";
                    int timeout = 2000;
                    PingReply reply = null;
                    // If the ping cannot be sent, the PingException is swallowed and reply stays
                    // null; reply?.Status is then null rather than Success, so the no-network
                    // alert is shown.
                    try { reply = await myPing.SendPingAsync(host, timeout); } catch (PingException) { }
                    // A ping that succeeds means the device is online even though the host name
                    // did not resolve, which is reported as server maintenance.
                    if (reply?.Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else
                    {
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }
                else if (Ex.Message.Contains("Internal Server Error"))
                {
                    await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                }
                else
                {
                    await DisplayAlert("Exception", Ex.Message, "OK");
                }
            }

        }

        private async void CancelCode(object sender, EventArgs e)
        {

            // The result is true only when the first button is chosen; any other answer leaves the
            // code untouched.
            var answer = await DisplayAlert("Cancel Code", "Are you sure you want to cancel this code ? It will not work at the gate after it has been canceled!", "YES! CANCEL THE CODE.", "DO NOT CANCEL CODE!");
            if (answer)
            {
                string username = Preferences.Get("UserName", "No Account Linked to this device, Please sign up using your cell phone number.");
                string KW = Preferences.Get("SignleEstateKW", "null");
                // This is the code stored by the last getcode run, or "null" if none has run.
                string Code = Preferences.Get("Codes", "null");

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // A request that fails counts as a failed cancellation.
                Code reply;
                try
                {
                    var response = await client.GetStringAsync("https://accessportal.example/api2/access/code-cancel?username=" + username + "&code=" + Code + "&estate=" + KW);
                    reply = JsonConvert.DeserializeObject<Code>(response);
                }
                catch (Exception)
                {
                    // A new Code has result false, which sends control into the failure branch
                    // below.
                    reply = new Code();
                }

                if (reply.result == true)
                {
                    var res = await DisplayAlert("Successful", "Code has been marked for cancellation and should be disabled at the gate with in the next 15 mintues, Would you like to contact your estate ?", "Yes Please.", "No Thanks.");
                    if (res)
                    {
                        // This absolute route pops back to HomePage before opening
                        // EstateContacts.
                        await Shell.Current.GoToAsync("//HomePage/EstateContacts");
                    }

                }
                else
                {
                    var res = await DisplayAlert("Failed", "Code cancellation failed, Would you like to contact your estate ?", "Yes Please.", "No Thanks.");
                    if (res)
                    {
                        await Shell.Current.GoToAsync("//HomePage/EstateContacts");
                    }

                }
            }


        }

        private async void Home_Clicked(object sender, EventArgs e)
        {
            // Navigates by absolute route to HomePage, leaving this page.
            await Shell.Current.GoToAsync("///HomePage");
        }
    }
}
