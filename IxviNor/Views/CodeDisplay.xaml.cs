using Newtonsoft.Json;
using Plugin.Share.Abstractions;
using System;
using System.Linq;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific.AppCompat;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Plugin.Share;

namespace IxviNor.Views
{
    /// <summary>
    /// Code display page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CodeDisplay : ContentPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CodeDisplay"/> class.
        /// </summary>
        public CodeDisplay()
        {
            InitializeComponent();
            // Keeps the page content out of the iOS notch and home-indicator areas.
            On<iOS>().SetUseSafeArea(true);
            // Shows the stored access code and its date when one has been issued.
            string accessCodeJson = Preferences.Get("AccessCode", "null");
            string codeDate = Preferences.Get("Date", "Today");
            // The "null" default is the JSON literal null, so with no stored code this yields a
            // null Code and the labels keep their XAML defaults.
            Code code = JsonConvert.DeserializeObject<Code>(accessCodeJson);
            // A stored code with result false is treated like no code, leaving "No Code?" and
            // "Today" on screen.
            if (code != null && code.result)
            {
                CodeValue.Text = code.authcode;
                CodeDate.Text = "Valid for " + codeDate;
            }

        }
        /// <summary>
        /// Shares the code together with the stand location.
        /// </summary>
        private async void ShareCodeWithLocation(object sender, EventArgs e)
        {
            string standLocation = Preferences.Get("StandLocation", "No Found");
            // "No Found" is the sentinel default meaning no stand location was saved, so sharing
            // is refused rather than sending that text.
            if (standLocation.Equals("No Found"))
            {
                await DisplayAlert("Location not found", "Please set your stand location under 'My Profile' to use this feature", "Okay");
            }
            else
            {
                string shareText = string.Empty;
                Code accessCode = await StoredCode();
                if (accessCode == null)
                {
                    return;
                }

                // The stand location is spliced in just before the link so the link stays last in
                // the shared text; Replace acts on every occurrence of the link.
                if (accessCode.message.Contains("http://codelink.example"))
                {
                    // "\n\r" puts a blank-looking break between the message and the location line
                    // before the link.
                    shareText = accessCode.message.Replace("http://codelink.example", "\n\rStand Location: " + standLocation + "\n\nhttp://codelink.example");
                }
                else
                {
                    shareText = accessCode.message + "\n\rStand Location: " + standLocation;
                }
                await CrossShare.Current.Share(new ShareMessage
                {
                    Title = "Access Code",
                    Text = shareText
                });
            }


        }
        /// <summary>
        /// Shares the code.
        /// </summary>
        private async void ShareCode(object sender, EventArgs e)
        {
            // Reads the code fresh from preferences on each tap, so a code stored after the page
            // opened is shared.
            Code code = await StoredCode();
            if (code == null)
            {
                return;
            }
            await Share.RequestAsync(new ShareTextRequest
            {
                Subject = "SolneTro Access Code",
                Title = "SolneTro Access Code",
                Text = code.message
            });
        }


        /// <summary>
        /// The stored access code. With none stored this deserializes to null, and the resident is
        /// told there is no code.
        /// </summary>
        async System.Threading.Tasks.Task<Code> StoredCode()
        {
            Code code = JsonConvert.DeserializeObject<Code>(Preferences.Get("AccessCode", "null"));
            if (code == null)
            {
                await DisplayAlert("No Code", "There is no access code on this device.", "Okay");
            }
            return code;
        }

        /// <summary>
        /// Cancels the code.
        /// </summary>
        private async void CancelCode(object sender, EventArgs e)
        {
            bool result = await DisplayAlert("Cancel Code", "Are you sure you want to cancel this code ? It will not work at the gate after it has been canceled!", "YES! CANCEL THE CODE.", "DO NOT CANCEL CODE!");
            if (result)
            {
                string userName = Preferences.Get("UserName", "No Account Linked to this device, Please sign up using your cell phone number.");
                string estateKeyword = Preferences.Get("SignleEstateKW", "null");
                Code accessCode = await StoredCode();
                if (accessCode == null)
                {
                    return;
                }

                int siteID = Preferences.Get("SignleEstate", 3);

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // Only the user name, auth code and estate keyword go to the service; siteID read
                // above is not sent.
                // The service reply reuses the Code shape, and only its result flag decides
                // success or failure here; a request that fails counts as a failed cancellation.
                Code cancelResult;
                try
                {
                    string response = await client.GetStringAsync("https://gateservice.example/api2/access/code-cancel?username=" + userName + "&code=" + accessCode.authcode + "&estate=" + estateKeyword);
                    cancelResult = JsonConvert.DeserializeObject<Code>(response);
                }
                catch (Exception)
                {
                    cancelResult = new Code();
                }
                if (cancelResult.result)
                {
                    // Success only means the code was marked for cancellation; the message tells
                    // the user the gate may accept it for up to 15 more minutes.
                    var contactEstate = await DisplayAlert("Successful", "Code has been marked for cancellation and should be disabled at the gate with in the next 15 minutes, Would you like to contact your estate ?", "Yes Please.", "No Thanks.");
                    if (contactEstate)
                    {
                        // The absolute route pops back to HomePage before pushing
                        // EstateContacts, so it works from wherever this page was reached.
                        await Shell.Current.GoToAsync("//HomePage/EstateContacts");
                    }
                }
                else
                {
                    var contactEstate = await DisplayAlert("Failed", "Code cancellation failed, Would you like to contact your estate ?", "Yes Please.", "No Thanks.");
                    if (contactEstate)
                    {
                        await Shell.Current.GoToAsync("//HomePage/EstateContacts");
                    }
                }

            };
        }


        /// <summary>
        /// Sends the visitor back to the homepage.
        /// </summary>
        private async void Home_Clicked(object sender, EventArgs e)
        {
            // The "///" prefix makes HomePage an absolute Shell route, replacing the navigation
            // stack instead of pushing onto it.
            await Shell.Current.GoToAsync("///HomePage");
        }

        /// <summary>
        /// Access code details.
        /// </summary>
        public class Code

        {
            /// <summary>
            /// Gets or sets a value indicating whether this <see cref="Code"/> is result.
            /// </summary>
            /// <value>
            /// This variable is set to Json data serializer Value.
            /// </value>

            public bool result { get; set; }
            /// <summary>
            /// Gets or sets the authcode.
            /// </summary>
            /// <value>
            /// This variable is set to Json data serializer Value.
            /// </value>

            public string authcode { get; set; }
            /// <summary>
            /// Gets or sets a value indicating whether this <see cref="Code"/> is exit code.
            /// </summary>
            /// <value>
            /// This variable is set to Json data serializer Value.
            /// </value>

            public bool exitCode { get; set; }
            /// <summary>
            /// Gets or sets the message.
            /// </summary>
            /// <value>
            /// This variable is set to Json data serializer Value.
            /// </value>

            public string message { get; set; }
        }
    }
}
