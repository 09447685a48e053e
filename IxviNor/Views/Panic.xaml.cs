/*
 * Lets a user raise and cancel a panic alert. Building the page applies the dark theme if that
 * preference is set, then fetches the user's contacts and shows up to three names. The panic
 * button stays disabled until at least one contact arrives. A press reads a location fix, builds a
 * map query link and posts location, lat and lng as JSON to a per-user sos endpoint, and returning
 * home marks success. Cancel_Clicked sends a DELETE to that same endpoint. The page shares the
 * PanicButton enabled state and the loading spinner across its handlers, and it asks for
 * confirmation before leaving.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Panic : ContentPage
    {
        /// <summary>
        /// One entry of the JSON array from the contacts endpoint; Json.NET fills these properties
        /// from the matching keys, and only name is read in this page.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            public string username { get; set; }
            public string name { get; set; }
            public string mobile { get; set; }
            public string email { get; set; }
        }
        /// <summary>
        /// Shape of the reply to the sos POST; result decides which alert PanicClicked shows.
        /// </summary>
        public class Response
        {
            public bool result { get; set; }
            public string message { get; set; }
        }
        class Location
        {
            public string location { get; set; }
            public override string ToString()
            {
                return location + ":";
            }
        }
        /// <summary>
        /// Serialised as the POST body, so its property names become the JSON keys location, lat
        /// and lng; the serialiser reads properties, not ToString.
        /// </summary>
        class NewPanic
        {
            public string location { get; set; }
            public string lat { get; set; }
            public string lng { get; set; }
            public override string ToString()
            {
                return location + ": " + lat + ": " + lng + ": ";
            }
        }
        /// <summary>
        /// InitializeComponent must run first because it creates the named elements used below.
        /// GetPanicContacts is async void, so the constructor returns before the request finishes
        /// and the names fill in later.
        /// </summary>
        public Panic()
        {
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);
            if (Preferences.Get("DarkMode", false))
            {
                DarkModeChange();
            }
            GetPanicContacts();
        }

        /// <summary>
        /// Recolours the named elements and swaps in the dark panic image; it is only called from
        /// the constructor and sets no way back to light colours.
        /// </summary>
        private void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
            Edit.TextColor = Color.White;
            contact1.TextColor = Color.White;
            contact2.TextColor = Color.White;
            contact3.TextColor = Color.White;
            PanicPara.TextColor = Color.White;
            PanicButton.Source = ImageSource.FromResource("IxviNor.Images.panicbuttondark.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }

        /// <summary>
        /// Pressed and Released swap images to give press feedback; Released reads DarkMode again
        /// so the restored image matches the theme chosen in the constructor.
        /// </summary>
        void ImageButton_Pressed(object sender, System.EventArgs e)
        {
            PanicButton.Source = ImageSource.FromResource("IxviNor.Images.panicclicked.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }
        void ImageButton_Released(object sender, System.EventArgs e)
        {
            if (Preferences.Get("DarkMode", false))
            {
                PanicButton.Source = ImageSource.FromResource("IxviNor.Images.panicbuttondark.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
            }
            else
            {
                PanicButton.Source = ImageSource.FromResource("IxviNor.Images.panicbutton.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
            }
        }

        /// <summary>
        /// Disabling the button first means no panic can be sent before the contacts are known;
        /// only a non-empty list turns it back on, so after any exception it stays disabled.
        /// </summary>
        private async void GetPanicContacts()
        {
            PanicButton.IsEnabled = false;

            #region Get Panic Contacts
            try
            {
                // When no name is stored, the fallback text is appended to the request path as it
                // stands.
                string UserName = Preferences.Get("UserName", "No Password Saved for this account");
                HttpClient client = new HttpClient();
                loading.IsRunning = true;
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // GetStringAsync throws on a non-success status, so server errors land in the
                // catch below.
                string ContactsJson = await client.GetStringAsync("https://portal.example/api2/access/contacts/" + UserName);

                // A reply that is the literal null deserialises to null, so Count below throws and
                // the catch shows that exception's message.
                List<MyArray> serializedData = JsonConvert.DeserializeObject<List<MyArray>>(ContactsJson);
                // Entries from the fourth on are ignored; with fewer than three, the remaining
                // labels keep whatever text the XAML gave them.
                for (int i = 0; i < serializedData.Count; i++)
                {
                    if (i == 0)
                    {
                        contact1.Text = serializedData[0].name;
                    }
                    if (i == 1)
                    {
                        contact2.Text = serializedData[1].name;
                    }
                    if (i == 2)
                    {
                        contact3.Text = serializedData[2].name;
                    }
                }

                loading.IsRunning = false;
                #endregion

                // An empty list leaves the button disabled, so the user has to add contacts before
                // a panic can be sent.
                if (serializedData.Count == 0)
                {
                    await DisplayAlert("No Contacts Found", "Oh No you have no contacts loaded!", "Okay");
                }
                else
                {
                    PanicButton.IsEnabled = true;
                }

            }
            catch (Exception ex)
            {
                loading.IsRunning = false;

                // The ping to a public address separates "server unreachable" from "no network".
                // Ping.Send is synchronous, so it can hold the UI thread for up to its 2000 ms
                // timeout. Any other failure is shown as it is.
                if (ex.Message.Contains("Unable to resolve host"))
                {
                    Ping myPing = new Ping();
                    // The ping waits up to 2000 ms; a timeout or any other non-Success status is
                    // treated as no network.
                    if (myPing.Send("8.8.8.8", 2000).Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else
                    {
                        // The two-button alert returns a bool that is not read, so both buttons
                        // just close it.
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }
                else
                {
                    await DisplayAlert("Exception", ex.Message, "OK");
                }
            }
        }

        /// <summary>
        /// Asks for confirmation first; the triple-slash route is absolute in Shell, so it replaces
        /// the navigation stack instead of pushing onto it.
        /// </summary>
        private async void Home_Clicked(object sender, EventArgs e)
        {
            bool answer = await DisplayAlert("Exit?", "Are you sure you want to cancel your panic?", "Yes", "No");

            if (answer == true)
            {
                await Shell.Current.GoToAsync("///HomePage");
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back press so the page is not popped; the override
        /// cannot await, so the confirmation runs afterwards on the main thread.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                bool answer = await DisplayAlert("Exit?", "Are you sure you want to cancel your panic?", "Yes", "No");

                if (answer == true)
                {
                    await Shell.Current.GoToAsync("///HomePage");
                }
            });
            return true;
        }

        /// <summary>
        /// Disabling at the start blocks repeated taps while the request is in flight; each failure
        /// path enables it again, while success leaves it off and leaves the page.
        /// </summary>
        private async void PanicClicked(object sender, EventArgs e)
        {
            PanicButton.IsEnabled = false;

            try
            {
                #region Get Location and Compile Location Data
                loading.IsRunning = true;

                NewPanic NewPanic = new NewPanic();

                // Any exception thrown here, such as a timeout after 10 seconds or refused
                // location permission, ends in the catch's generic failure alert.
                var location = await Geolocation.GetLocationAsync(new GeolocationRequest
                {
                    DesiredAccuracy = GeolocationAccuracy.Best,
                    Timeout = TimeSpan.FromSeconds(10)
                });

                // Built with the current culture, so where the decimal mark is a comma this text
                // holds three commas, e.g. "-33,92,18,42".
                string Location = location.Latitude.ToString() + "," + location.Longitude.ToString();

                // lat and lng are sent as strings; replacing commas makes them
                // culture-independent, so "-33,92" becomes "-33.92".
                NewPanic.lat = location.Latitude.ToString();
                NewPanic.lng = location.Longitude.ToString();
                NewPanic.lat = NewPanic.lat.Replace(",", ".");
                NewPanic.lng = NewPanic.lng.Replace(",", ".");

                // Rebuilds the "lat,lng" text for the map link. The first comma becomes '.', the
                // second is kept as the separator, and any later ones become '.'. For example,
                // "-33,92,18,42", as produced where the culture uses a decimal comma, becomes
                // "-33.92,18.42".
                // Where the culture uses a decimal point, the first comma is already the separator.
                char[] _charArray = Location.ToCharArray();
                string newLocation = String.Empty;
                // count records which comma comes next: 0 means a decimal mark, 1 means the
                // latitude and longitude separator, and 2 means every further comma is a decimal
                // mark.
                int count = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator == "," ? 0 : 1;

                for (int i = 0; i < Location.Length; i++)
                {
                    
                    if (count == 0)
                    {
                        if (_charArray[i].Equals(','))
                        {
                            count++;
                            newLocation = newLocation + ".";
                        }
                        else
                        {
                            newLocation = newLocation + string.Format("{0}", _charArray[i]);
                        }
                    }
                    else if (count == 1)
                    {
                        if (_charArray[i].Equals(','))
                        {
                            count++;
                            newLocation = newLocation + string.Format("{0}", _charArray[i]);
                        }
                        else
                        {
                            newLocation = newLocation + string.Format("{0}", _charArray[i]);
                        }
                    }
                    else
                    {
                        
                            if (_charArray[i].Equals(','))
                        {
                            newLocation = newLocation + ".";
                        }
                        else
                        {
                            newLocation = newLocation + string.Format("{0}", _charArray[i]);
                        }
                    }
                }

                newLocation = "https://maps.google.com/maps?q=" + newLocation;

                NewPanic.location = newLocation;

                #endregion

                string UserName = Preferences.Get("UserName", "No Password Saved for this account");

                // The body is the JSON of NewPanic, e.g. the location link with lat "-33.92" and
                // lng "18.42".
                var content = new StringContent(JsonConvert.SerializeObject(NewPanic), Encoding.UTF8, "application/json");
                var url = new Uri("https://portal.example/api2/access/sos/" + UserName);
                var client = new HttpClient()
                {
                    DefaultRequestHeaders = { { "x-api-key", "YOUR_API_KEY" } }
                };
                // PostAsync does not throw on an error status; that case is handled through
                // IsSuccessStatusCode below.
                var result = await client.PostAsync(url, content);

                string ResponseText = await result.Content.ReadAsStringAsync();

                // Parsed before the status check, so a body that is not JSON throws here and
                // reaches the catch even on an error status.
                Response response = JsonConvert.DeserializeObject<Response>(ResponseText);
                loading.IsRunning = false;
                if (result.IsSuccessStatusCode)
                {
                    // Both an HTTP success and result true are needed before the panic counts as
                    // sent.
                    if (response.result == true)
                    {
                       
                                PanicButton.IsEnabled = false;

                                await DisplayAlert("Panic Has Been Sent !!!", "Panic Has Been Sent !!!", "okay");
                                await Shell.Current.GoToAsync("///HomePage");
                            
                    
                    }
                    else
                    {
                        PanicButton.IsEnabled = true;
                        await DisplayAlert("The Panic Message has failed to send !!!", "The Panic Message has failed to send !!!", "okay");
                        
                    }
                }
                else
                {
                    PanicButton.IsEnabled = true;
                    await DisplayAlert("The Panic Message has failed to send !!!", "The Panic Message has failed to send !!!", "okay");

                }

            }
            catch (Exception ex)
            {
                loading.IsRunning = false;
                PanicButton.IsEnabled = true;

                // Same classification as in GetPanicContacts: a successful ping means the device
                // is online, so the failure is put down to the server. Any other failure (no
                // location fix, a timeout, a reply that is not JSON) means the panic was not sent.
                if (ex.Message.Contains("Unable to resolve host"))
                {
                    Ping myPing = new Ping();
                    if (myPing.Send("8.8.8.8", 2000).Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else
                    {
                        await DisplayAlert("No Network Connection", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }
                else
                {
                    await DisplayAlert("The Panic Message has failed to send !!!", "The Panic Message has failed to send !!!", "okay");
                }
            }
        }
        /// <summary>
        /// Asks for confirmation, then pops the top popup only when the popup stack has an entry;
        /// this page itself stays where it is.
        /// </summary>
        void Cancel(System.Object sender, System.EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                bool answer = await DisplayAlert("Exit?", "Are you sure you want to cancel your panic?", "Yes", "No");

                if (answer == true)
                {
                    if (PopupNavigation.Instance.PopupStack.Any())
                    {
                        await PopupNavigation.Instance.PopAsync();
                    }
                }
            });
        }
        /// <summary>
        /// Opens PanicContacts as a popup above this page.
        /// </summary>
        private async void Edit_Clicked(object sender, EventArgs e)
        {
            var page = new PanicContacts();
            await PopupNavigation.Instance.PushAsync(page);
        }

        /// <summary>
        /// The spinner runs while the DELETE is in flight and stops whether or not it throws.
        /// </summary>
        private async void Cancel_Clicked(object sender, EventArgs e)
        {
            string UserName = Preferences.Get("UserName", "No Password Saved for this account");
            HttpClient deleteresult = new HttpClient();
            loading.IsRunning = true;
            deleteresult.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
            // Cancelling is a DELETE on the same per-user sos endpoint that PanicClicked posts to.
            // A request that fails leaves no result, which reads as a failed cancel.
            string result = string.Empty;
            try
            {
                var response = await deleteresult.DeleteAsync("https://portal.example/api2/access/sos/" + UserName);
                result = await response.Content.ReadAsStringAsync();
            }
            catch (Exception) { }
            loading.IsRunning = false;
            // Success is a substring match on the raw body, so the reply must contain that exact
            // compact text; a body like {"result": true} with a space reads as failure, while an
            // error status whose body contains the text reads as success.
            if (result.Contains("{\"result\":true}"))
            {
                await DisplayAlert("Panic Canceled", "The Panic has been cancled !!!", "Okay");

            }
            else
            {
                await DisplayAlert("Panic Cancel Failed", "The Panic has failed to cancled !!!", "Okay");
            }
        }
    }
}
