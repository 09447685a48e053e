using Newtonsoft.Json;
using Plugin.SimpleAudioPlayer;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Essentials;
using System.Net.NetworkInformation;
using System.Net.Http;

namespace IxviNor.Views
{
    public partial class EntryExitCodePage : ContentPage
    {
        /// <summary>
        /// Number of entries, and of matching exits, that a generated code allows. It starts at 1,
        /// and the plus and minus handlers keep it between 1 and 99. It is sent as both the entries
        /// and exit query values and drives the singular or plural button label.
        /// </summary>
        int count = 1; 

        public EntryExitCodePage()
        {
            InitializeComponent();

            // Keeps the page content inside the iOS safe area, so it does not sit under the notch
            // or home indicator.
            On<iOS>().SetUseSafeArea(true);

            if (Device.RuntimePlatform == "iOS")
            {
                loading.Scale = 1.9;
            }

            datePicker.DateSelected += DateSelected;
            DateButton.Text = String.Format("{0:yyyy MMM dd dddd}", DateTime.Today);
            GenCodeBTN.Text = "Generate a code valid for 1 entry and exit for " + String.Format("{0:yyyy MMM dd dddd}",datePicker.Date) + ".";

            // The dark theme is read from preferences only here, so a change to the setting takes
            // effect the next time the page is built.
            if (Xamarin.Essentials.Preferences.Get("DarkMode",false) == true)
            {                
                DarkModeChange();
            }



        }

        private void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
            BoxView.BackgroundColor = Color.FromHex("#444444");
            GenCodeBTN.TextColor = Color.White;
            MinusButton.BackgroundColor = Color.FromHex("#262626");
            CodeAmount.TextColor = Color.White;
        }

        /// <summary>
        /// Keeps the date button and the generate label in step with the chosen date. It chooses
        /// singular or plural wording from the current count.
        /// </summary>
        public void DateSelected(object sender, EventArgs e)
        {
            DateButton.Text = String.Format("{0:yyyy MMM dd dddd}", datePicker.Date);
            if (count == 1)
            {
                GenCodeBTN.Text = "Generate a code valid for 1 entry and exit for " + String.Format("{0:yyyy MMM dd dddd}", datePicker.Date) + ".";
            }
            else
            {
                GenCodeBTN.Text = $"Generate a code valid for {count} entries & exits for {String.Format("{0:yyyy MMM dd dddd}", datePicker.Date)}.";
            }
        }

        /// <summary>
        /// After a short delay, resets the earliest selectable date to today each time the picker
        /// opens, then focuses the hidden picker to show it. Its choice comes back through
        /// DateSelected.
        /// </summary>
        async void ShowDatePicker(System.Object sender, System.EventArgs e)
        {
            await Task.Delay(50);
            datePicker.MinimumDate = DateTime.Today;
            datePicker.Focus();
        }

        void PlusCodeClicked(System.Object sender, System.EventArgs args)
        {
            // Clamps at 99: from 99 this steps down to 98, and the increment below brings it back
            // to 99, so the value never reaches 100.
            if (count > 98)
            {
                count --;
            }

            count ++;

            CodeAmount.Text = $"{count}";
            if (count > 1)
            {
                // Only enables the minus button. Disabling it is left to MinusCodeClicked once the
                // count falls back to 1.
                MinusButton.IsEnabled = true;
            }
            if (count == 1)
            {
                GenCodeBTN.Text = "Generate a code valid for 1 entry and exit for " + String.Format("{0:yyyy MMM dd dddd}", datePicker.Date) + ".";
            }
            else
            {
                GenCodeBTN.Text = $"Generate a code valid for {count} entries & exits for {String.Format("{0:yyyy MMM dd dddd}", datePicker.Date)}.";
            }
        }

        void MinusCodeClicked(System.Object sender, System.EventArgs args)
        {
            // At the floor of 1 the count is left alone. Only the button is disabled and the
            // singular label restored.
            if (count < 2)
            {
                MinusButton.IsEnabled = false;
                GenCodeBTN.Text = "Generate a code valid for 1 entry & exit for " + String.Format("{0:yyyy MMM dd dddd}", datePicker.Date) + ".";
            }
            else
            {
                count--;
                CodeAmount.Text = $"{count}";
                GenCodeBTN.Text = $"Generate a code valid for {count} entries & exits for {String.Format("{0:yyyy MMM dd dddd}", datePicker.Date)}.";

                // Stepping from 2 down to 1 first writes the plural label above. This block then
                // replaces it with the singular wording and disables the button, so it cannot go
                // below 1.
                if (count < 2)
                {
                    MinusButton.IsEnabled = false;
                    GenCodeBTN.Text = "Generate a code valid for 1 entry & exit for " + String.Format("{0:yyyy MMM dd dddd}", datePicker.Date) + ".";
                }
            }
        }

        async void GenerateCodeClicked(System.Object sender, System.EventArgs args)
        {
            try
            {
                string username = Xamarin.Essentials.Preferences.Get("UserName", "No Account Linked to this device, Please sign up using your cell phone number.");
                string EstateKW = Xamarin.Essentials.Preferences.Get("SignleEstateKW", "null");
                // Stored estate number, with 3 when nothing is saved. Only the estate keyword and
                // the phone number go into the request.
                int EstateId = Xamarin.Essentials.Preferences.Get("SignleEstate", 3);                

                HttpClient client = new HttpClient();
                loading.IsRunning = true;
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                string response = "";

                // For today the for parameter is sent empty. Any later date is sent as yyyy-MM-dd,
                // so 5 March 2025 gives for=2025-03-05.
                if (datePicker.Date ==  DateTime.Today)
                {
                    response = await client.GetStringAsync($"https://codes-api.example/api2/access/code-request?estate={EstateKW}&entries={count}&exit={count}&tel={username}" + "&for=");
                }
                else
                {
                    response = await client.GetStringAsync($"https://codes-api.example/api2/access/code-request?estate={EstateKW}&entries={count}&exit={count}&tel={username}"+ $"&for={datePicker.Date.ToString("yyyy-MM-dd")}");
                }
                loading.IsRunning = false;
               

                // The raw response body and the chosen date are saved before the result is
                // checked. A failed or limit-exceeded reply therefore also replaces any previously
                // stored code.
                Xamarin.Essentials.Preferences.Set("AccessCode", response);
                Xamarin.Essentials.Preferences.Set("Date", datePicker.Date.ToString("yyyy/MM/dd"));


                var item = Newtonsoft.Json.JsonConvert.DeserializeObject<CodeStructer>(response);

                 
                // A true result opens the CodeDisplay route. On false, the message text decides
                // between offering estate contacts and showing the raw error and message.
                if (item.result == true)
                {                   
                    await Shell.Current.GoToAsync("CodeDisplay");  
                }
                else
                {                    
                    if (item.message.Contains("Limit exceeded!"))
                    {                       
                        bool answer = await DisplayAlert("Code Limit exceeded!", "Oh no your code limit for the day has been exceeded, would you like to contact your estate to request a code generation on your behalf ?", "Yes Please.", "No Thank You.");
                        if (answer == true)
                        {
                            await Shell.Current.GoToAsync("EstateContacts");
                        }
                    }
                    else
                    {                        
                        await DisplayAlert("Error", item.error + " " +  item.message, "Okay");
                    }
                }                
                
            }
            catch (Exception Ex)
            {
                // Any failure, including a non-success HTTP status, which makes GetStringAsync
                // throw, or a JSON parse error, ends up here. The spinner is stopped first so it
                // does not keep running after the request has ended.
                loading.IsRunning = false;
                
                // The raw exception text is always shown first. The checks below can add a second,
                // friendlier alert for failures they recognise.
                await DisplayAlert("Maintenance", Ex.Message.ToString(), "OK");

                if (Ex.Message.Contains("Unable to resolve host"))
                {
                    // Pinging a public address tells a dead network apart from an estate server
                    // that cannot be reached; a ping that cannot even be sent means no network.
                    using Ping myPing = new Ping();
                    String host = "8.8.8.8";
                    int timeout = 2000;
                    PingReply reply = null;
                    try { reply = await myPing.SendPingAsync(host, timeout); } catch (PingException) { }
                    if (reply?.Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");                              
                    }
                    else
                    {
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }

                // GetStringAsync puts the status reason phrase in its exception message, so an
                // HTTP 500 reply matches this text.
                if (Ex.Message.Contains("Internal Server Error"))
                {
                    await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                }

               
            
            }
            

        }

        /// <summary>
        /// The triple-slash route is absolute in Shell, so it jumps to HomePage rather than pushing
        /// onto the current navigation stack.
        /// </summary>
        async void Home_Clicked(System.Object sender, System.EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }

        /// <summary>
        /// Shape of the code-request JSON reply. Newtonsoft fills these properties by matching JSON
        /// keys to their names, and a key that is missing leaves the default value, false or null.
        /// Only result, message and error are read on this page.
        /// </summary>
        public class CodeStructer
        {
            public bool result { get; set; }
            public string authcode { get; set; }
            public bool exitCode { get; set; }
            public string message { get; set; }
            public string error { get; set; }

        }

        public class Estate
        {
            public string AllEstates { get; set; }
            public string EstateName { get; set; }

        }

    }
}
