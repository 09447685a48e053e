/*
 * Profile settings page. On construction it fills an estate picker from the estate list JSON saved
 * in preferences. Each time the page appears it applies the dark or light palette, restores three
 * toggles and fetches the user's profile over HTTP into the name and email entries. Preferences
 * are the shared state throughout: the stored user name keys the profile GET, the update PUT and
 * the account deletion, and the page writes back toggle values, stand location, default estate
 * index and per-estate ids. Saving checks the three fields before UpdateUser sends the edit, and
 * network failures are sorted by exception text and a ping into maintenance or no-connection
 * alerts.
 */
using IxviNor.Models;
using IxviNor.Views;
using Newtonsoft.Json;
using OneSignalSDK.Xamarin;
using Plugin.SimpleAudioPlayer;
using Rg.Plugins.Popup.Services;
using Syncfusion.Licensing;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyProfile : ContentPage
    {
        /// <summary>
        /// Request body for the profile update PUT; only the name and email are filled, so password
        /// and confirm are serialized as null.
        /// </summary>
        class NewUser
        {
            public string firstname { get; set; }
            public string lastname { get; set; }
            public string email { get; set; }
            public string password { get; set; }
            public string confirm { get; set; }

            public override string ToString()
            {
                return firstname + ": " + lastname + ": " + email + ": " + password + ": " + confirm + ":";
            }
        }

        /// <summary>
        /// Shape of the profile object inside the GET response; only firstname, lastname and email
        /// are copied to the page.
        /// </summary>
        public class ProfileData
        {
            public string username { get; set; }
            public string firstname { get; set; }
            public string lastname { get; set; }
            public string email { get; set; }
            public string created_at { get; set; }
        }

        /// <summary>
        /// Whole profile GET response; the profile fields are read only when result is true.
        /// </summary>
        public class Profile
        {
            public Boolean result { get; set; }
            public ProfileData profile { get; set; }
        }

        /// <summary>
        /// Whole update PUT response; UpdateUser reads only result.
        /// </summary>
        public class Response
        {
            public bool result { get; set; }
            public string message { get; set; }
            public string code { get; set; }
            public string error { get; set; }
        }

        public class minimumAppVersions
        {
            public string iOS { get; set; }
            public string Android { get; set; }
        }

        /// <summary>
        /// One estate entry in the JSON array stored under the EstateList preference; the picker
        /// shows name and the fault keyword preferences store id.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            public string keyword { get; set; }
            public string name { get; set; }

            public string description { get; set; }
            public minimumAppVersions MinimumAppVersions { get; set; }
        }

        public class EstateLists
        {
            public List<MyArray> Esates { get; set; }
        }

        /// <summary>
        /// Replaced by the deserialized estate list in getestateissuecontacts, which also reads it
        /// by index to pick ids.
        /// </summary>
        List<MyArray> EstateListsInfo = new List<MyArray>();

        /// <summary>
        /// The picker is filled once, here, while theme, toggles and profile are refreshed in
        /// OnAppearing on every appearance.
        /// </summary>
        public MyProfile()
        {
            InitializeComponent();
            getestateissuecontacts();
        }

        protected override void OnAppearing()
        { 

            // Keeps content inside the iOS safe area so it is not drawn under the notch or status
            // bar.
            base.On<iOS>().SetUseSafeArea(true);
            // The DarkMode preference defaults to false, so the light palette applies until it has
            // been set.
            if (Xamarin.Essentials.Preferences.Get("DarkMode", false) == true)
            {
                DarkModeChange();
            }
            else
            {
                LightModeChange(); ;
            }
            CheckToggles();
            GetProfile();
        }

        /// <summary>
        /// Each palette method sets the same controls, so switching between them leaves no colour
        /// from the other mode behind.
        /// </summary>
        void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
            FirstNameLab.TextColor = Color.Gray;
            LastNameLab.TextColor = Color.Gray;
            EmailLab.TextColor = Color.Gray;
            BiometricToggleLab.TextColor = Color.Gray;
            LaunchScannerToggleLab.TextColor = Color.Gray;
            RemPinToggleLab.TextColor = Color.Gray;
            UserName.TextColor = Color.Gray;
            FirstName.BackgroundColor = Color.Gray;
            FirstName.TextColor = Color.White;
            LastName.BackgroundColor = Color.Gray;
            LastName.TextColor = Color.White;
            EmailAddress.BackgroundColor = Color.Gray;
            EmailAddress.TextColor = Color.White;
            PushID.TextColor = Color.White;
            PushIdDetails.TextColor = Color.White;
            PushFrame.BackgroundColor = Color.Gray;
        }

        void LightModeChange()
        {
            main.BackgroundColor = Color.FromHex("#ebeef3");
            FirstNameLab.TextColor = Color.Black;
            LastNameLab.TextColor = Color.Black;
            EmailLab.TextColor = Color.Black;
            BiometricToggleLab.TextColor = Color.Black;
            LaunchScannerToggleLab.TextColor = Color.Black;
            RemPinToggleLab.TextColor = Color.Black;
            UserName.TextColor = Color.Black;
            FirstName.BackgroundColor = Color.White;
            PushFrame.BackgroundColor = Color.White;
            FirstName.TextColor = Color.Black;
            LastName.BackgroundColor = Color.White;
            LastName.TextColor = Color.Black;
            EmailAddress.BackgroundColor = Color.White;
            EmailAddress.TextColor = Color.Black;
            PushID.TextColor = Color.Black;
            PushIdDetails.TextColor = Color.White;
        }

        private async void Home_Clicked(object sender, EventArgs e)
        {
            // The "///" prefix is an absolute Shell route, so the navigation stack is replaced
            // rather than pushed onto.
            await Shell.Current.GoToAsync("///HomePage");
        }

        private async void PanicContact_Clicked(object sender, EventArgs e)
        {
            var page = new PanicContacts();
            // Shows the panic contacts page as an animated popup over this page instead of
            // navigating away.
            await PopupNavigation.Instance.PushAsync(page, true);
        }

        /// <summary>
        /// Polls every 50 ms until a push subscription id is stored, copying the SDK's current id
        /// into the OneSignal preference on each pass; errors from the SDK are ignored so the loop
        /// keeps trying.
        /// </summary>
        private async void GetPushIdClicked(System.Object sender, System.EventArgs e)
        {
            // The sentinel here is "NoID", while GetProfile falls back to "No ID Found"; both mean
            // no id is stored.
            string OneSignalID = Preferences.Get("OneSignal", "NoID");
            while (OneSignalID.Equals("NoID"))
            {
                try
                {
                    Preferences.Set("OneSignal", OneSignal.Default.PushSubscriptionState.userId);
                }
                catch (Exception)
                {
                }
                await Task.Delay(50);
                OneSignalID = Preferences.Get("OneSignal", "NoID");
            }
            PushIdDetails.Text = OneSignalID;
            // Disabled once an id is shown, so the refresh tap can only run again after GetProfile
            // re-enables it.
            PushIdDetails.IsEnabled = false;
        }

        /// <summary>
        /// Loads the stored user name and push id into labels, then requests the profile and copies
        /// names and email into the entries when result is true.
        /// </summary>
        private async void GetProfile()
        {
            try
            {
                // The local string shadows the UserName label, so the label is reached through
                // this.UserName on the next lines.
                String UserName = Preferences.Get("UserName", "No Account Linked to this device, Please sign up using your cell phone number.");
                PushIdDetails.Text = Preferences.Get("OneSignal", "No ID Found");
                if (PushIdDetails.Text.Equals("No ID Found"))
                {
                    PushIdDetails.Text = "No ID Found - Click To Refresh";
                    PushIdDetails.IsEnabled = true;
                }
                // UpdateUser later builds its request URI from this label text, so the fallback
                // sentence would be used as the user name when no account is stored.
                this.UserName.Text = UserName;
                var client = new HttpClient();
                // The spinner is stopped on success, on a false result and in the catch, so it
                // never keeps running after the request ends.
                loading.IsRunning = true;
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                var result = await client.GetStringAsync("https://api.portal.example/api2/access/profile/" + UserName);
                var profileresult = JsonConvert.DeserializeObject<Profile>(result);
                // A false result leaves the entries as they were, blank on first load.
                if (profileresult.result == true)
                {
                    FirstName.Text = profileresult.profile.firstname;
                    LastName.Text = profileresult.profile.lastname;
                    EmailAddress.Text = profileresult.profile.email;
                    loading.IsRunning = false;
                }
                else
                {
                    loading.IsRunning = false;
                }
            }
            catch (Exception Ex)
            {
                loading.IsRunning = false;
                // Failures are classified by message text: a host lookup failure is followed by a
                // 2-second ping to a fixed address, and a reply means the network works but the
                // API is down.
                if (Ex.Message.Contains("Unable to resolve host"))
                {
                    Ping myPing = new Ping();
                    PingReply reply = myPing.Send("8.8.8.8", 2000);

                    if (reply.Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else
                    {
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }
                // Checked separately from the host case, so a server error status reported in the
                // message also shows the maintenance alert.
                if (Ex.Message.Contains("Internal Server Error"))
                {
                    await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                }
            }
        }

        /// <summary>
        /// Each toggle is only ever switched on here, never off, so values come from the XAML
        /// defaults when a preference is false.
        /// </summary>
        private async void CheckToggles()
        {
            // Biometrics defaults to true, while remember PIN and open scanner default to false
            // when never saved.
            var UseBiometrics = Preferences.Get("UseBiometrics", true);
            var RemPin = Preferences.Get("RememberMyPinSet", false);
            var OpenScannerPage = Preferences.Get("OpenScannerPageRem", false);
            // The camera permission status is requested but its result is not used.
            await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (UseBiometrics)
            {
                BiometricToggle.IsToggled = true;
            }
            if (RemPin)
            {
                RemPinToggle.IsToggled = true;
            }
            if (OpenScannerPage)
            {
                LaunchScannerToggle.IsToggled = true;
            }
        }

        /// <summary>
        /// Fields are checked in order first name, last name, email, and only the first blank one
        /// is reported; whitespace-only text counts as blank.
        /// </summary>
        private void SaveClicked(object sender, EventArgs args)
        {
            SaveChanges.IsEnabled = false;
            try
            {
                if (string.IsNullOrWhiteSpace(FirstName.Text))
                {
                    DisplayAlert("Alert", "OOPS! Please enter your first name, first name field cannot be blank.", "OK");
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(LastName.Text))
                    {
                        DisplayAlert("Alert", "OOPS! Please enter your last name, last name field cannot be blank.", "OK");
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(EmailAddress.Text))
                        {
                            DisplayAlert("Alert", "OOPS! Please enter your email address, email address field cannot be blank.", "OK");
                        }
                        else
                        {
                            // Runs only after all three fields hold text, so UpdateUser can strip
                            // spaces from the email without meeting null.
                            UpdateUser();
                        }
                    }
                }
            }
            catch(Exception)
            {
                DisplayAlert("Alert", "Exception found", "OK");
            }
            SaveChanges.IsEnabled = true;
        }

        private async void DeleteAccountClicked(object sender, EventArgs args)
        {
            // Nothing is sent unless the user picks Yes.
            if (await DisplayAlert("Delete My Account", "Are you sure you want to delete your account ?", "Yes", "Cancel"))
            {
                var UserName = Preferences.Get("UserName", "null");

                // The body is the JSON text of the string "null", sent by PUT to the user meta
                // endpoint for the stored user name.
                var content = new StringContent(JsonConvert.SerializeObject("null"), Encoding.UTF8, "application/json");
                var uri = new Uri("https://api.portal.example/api2/access/usermeta/" + UserName);
                var client = new HttpClient()
                {
                    DefaultRequestHeaders = { { "x-api-key", "YOUR_API_KEY" } }
                };

                HttpResponseMessage deleteresponse = null;
                // A thrown request and a non-success status end in the same retry alert, and in
                // both cases preferences stay untouched.
                try { deleteresponse = await client.PutAsync(uri, content); } catch (Exception) { }
                if (deleteresponse == null || !deleteresponse.IsSuccessStatusCode)
                {
                    await DisplayAlert("Delete My Account", "Your account could not be deleted, please try again.", "Okay");
                    return;
                }
                // The session preferences are reset only after the server confirms; EstateList
                // goes back to the same "SelectEstate" default that getestateissuecontacts falls
                // back to.
                Preferences.Set("UseBiometrics", false);
                Preferences.Set("RememberMyPinSet", false);
                Preferences.Set("UserName", "null");
                Preferences.Set("EstateList", "SelectEstate");

                await DisplayAlert("Delete My Account", "Your account has been deleted", "Okay");
                // Replaces the whole main page, so the profile page and its navigation history are
                // gone after deletion.
                Xamarin.Forms.Application.Current.MainPage = new Xamarin.Forms.NavigationPage(new LoginPage(1));
            }

        }

        /// <summary>
        /// Asks the GPS for one fix at best accuracy within 10 seconds and stores it as a map query
        /// link under StandLocation.
        /// </summary>
        private async void SetLocationClicked(object sender, EventArgs args)
        {
            await DisplayAlert("Get stand location", "Please stand as close to your driveway/unit as possible. The GPS will attempt to get your current location and use it as your stand location.\n\n", "Okay");
            Xamarin.Essentials.Location location = null;
            try
            {
                location = await Geolocation.GetLocationAsync(new GeolocationRequest
                {
                    DesiredAccuracy = GeolocationAccuracy.Best,
                    Timeout = TimeSpan.FromSeconds(10)
                });
            }
            catch (Exception) { }
            // A timeout, a refused permission or any other failure all reach this null check,
            // because the catch above leaves location null.
            if (location == null)
            {
                await DisplayAlert("Location Not Set", "The GPS could not get your location, please try again.", "Okay");
                return;
            }

            // Both coordinates use the current culture, so with a comma decimal separator, -26.1
            // and 28.0 become "-26,1,28,0", with three commas.
            string Location = location.Latitude.ToString() + "," + location.Longitude.ToString();

            // Where the culture writes decimals with a point, the first comma is already the
            // separator, so the loop starts at its second state.
            char[] charArr = Location.ToCharArray();
            string FinalLocation = String.Empty;
            // State 0 turns the next comma into a point, state 1 keeps the next comma as the
            // separator between the two numbers, and state 2 turns every later comma into a point.
            int commacounter = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator == "," ? 0 : 1;
            // Tracing "-26,1,28,0" from state 0: "-26" is copied, the comma becomes "." and moves
            // to state 1, "1" is copied, the next comma is kept and moves to state 2, "28" is
            // copied, the last comma becomes "." and the result is "-26.1,28.0".
            for (int x = 0; x < Location.Length; x++)
            {
                if (commacounter == 0)
                {
                    if (charArr[x].Equals(','))
                    {
                        commacounter = commacounter + 1;
                        FinalLocation = FinalLocation + ".";
                    }
                    else
                    {
                        FinalLocation = FinalLocation + String.Format("{0}", charArr[x]);
                    }
                }
                else if (commacounter == 1)
                {
                    if (charArr[x].Equals(','))
                    {
                        commacounter = commacounter + 1;
                        FinalLocation = FinalLocation + String.Format("{0}", charArr[x]);
                    }
                    else
                    {
                        FinalLocation = FinalLocation + String.Format("{0}", charArr[x]);
                    }
                }
                else
                {
                    if (charArr[x].Equals(','))
                    {
                        FinalLocation = FinalLocation + ".";
                    }
                    else
                    {
                        FinalLocation = FinalLocation + String.Format("{0}", charArr[x]);
                    }
                }
            }
            // The result is prefixed with a map query URL, so StandLocation holds a link rather
            // than bare coordinates.
            FinalLocation = "https://maps.google.com/maps?q=" + FinalLocation;

            await DisplayAlert("Location Set", "Successful", "Okay");
            Preferences.Set("StandLocation", FinalLocation);


        }

        /// <summary>
        /// Parses the EstateList preference and adds an estate to the picker only where its name
        /// differs from the next entry's name, so a run of adjacent duplicates contributes just its
        /// last entry.
        /// </summary>
        private void getestateissuecontacts()
        {
            // The default "SelectEstate" text is not JSON, so deserializing it throws and the
            // catch leaves the picker empty.
            string EstateList = Preferences.Get("EstateList", "SelectEstate");

            try
            {
                // The counter moves only when a name is added, so each FaultKW suffix equals the
                // picker index of that name.
                int iterator = 0;
                EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(EstateList);
                for (int x = 0; x < EstateListsInfo.Count; x++)
                {

                    // The last entry has no successor to compare with and is always added; no
                    // increment is needed because nothing follows.
                    if (x == EstateListsInfo.Count - 1)
                    {
                        pickerEstate.Items.Add(EstateListsInfo[x].name);
                        Preferences.Set("FaultKW" + iterator, EstateListsInfo[x].id);
                    }
                    else
                    {
                        // For names A, A, B: at index 0 the names match and it is skipped; index 1
                        // adds A with FaultKW0 set to the second A's id; index 2 adds B as
                        // FaultKW1.
                        if (!EstateListsInfo[x].name.Equals(EstateListsInfo[x + 1].name))
                        {
                            pickerEstate.Items.Add(EstateListsInfo[x].name);
                            Preferences.Set("FaultKW" + iterator, EstateListsInfo[x].id);
                            iterator = iterator + 1;
                        }
                    }

                }

                int pickercount = pickerEstate.Items.Count;

                // With a single estate the picker is hidden and the id is also stored under plain
                // FaultKW, so no selection is needed.
                if (pickercount == 1 || pickercount == -1)
                {
                    pickerEstate.IsVisible = false;
                    SelectEstateDrop.IsVisible = false;
                    Preferences.Set("FaultKW", EstateListsInfo[0].id);
                }
            }
            catch (Exception Ex)
            {
                // Only a host lookup failure is reported, and only when a 2-second ping also
                // fails; a parse error passes silently.
                if (Ex.Message.Contains("Unable to resolve host"))
                {
                    Ping myPing = new Ping();
                    PingReply reply = myPing.Send("8.8.8.8", 2000);

                    if (reply.Status != IPStatus.Success)
                    {
                        DisplayAlert("Alert", "The device doesn't seem to have a network connection", "CANCEL", "OK");
                    }

                }
            }
        }


        /// <summary>
        /// Saves the selected index as text under DefaultEstate; it matches the FaultKW suffix
        /// written for that estate.
        /// </summary>
        private void OnPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            var picker = (Xamarin.Forms.Picker)sender;
            int selectedIndex = picker.SelectedIndex;

            // -1 means nothing is selected, so the saved default is left unchanged.
            if (selectedIndex != -1)
            {
                Preferences.Set("DefaultEstate", selectedIndex.ToString());
            }
        }

        /// <summary>
        /// Sends the edited names and email as a PUT to the profile endpoint for the user name
        /// shown in the label, and confirms when result is true.
        /// </summary>
        private async void UpdateUser()
        {
            // The toggles are saved before the request, so they persist even when the update
            // fails.
            Preferences.Set("UseBiometrics", BiometricToggle.IsToggled);
            Preferences.Set("RememberMyPinSet", RemPinToggle.IsToggled);
            Preferences.Set("OpenScannerPageRem", LaunchScannerToggle.IsToggled);

            try
            {
                NewUser newUser = new NewUser()
                {
                    firstname = FirstName.Text,
                    lastname = LastName.Text,
                    email = EmailAddress.Text
                };
                newUser.email = newUser.email.Replace(" ", String.Empty);

                var content = new StringContent(JsonConvert.SerializeObject(newUser), Encoding.UTF8, "application/json");
                var uri = new Uri("https://api.portal.example/api2/access/profile/" + UserName.Text);
                var client = new HttpClient()
                {
                    DefaultRequestHeaders = { { "x-api-key", "YOUR_API_KEY" } }
                };


                var response = await client.PutAsync(uri, content);
                var updateResult = JsonConvert.DeserializeObject<Response>(await response.Content.ReadAsStringAsync());
                // A false result shows nothing, so a refused update looks the same as no response.
                if (updateResult.result == true)
                {
                    await DisplayAlert("Update", "Account Updated", "CANCEL", "OK");
                }
            }
            catch (Exception Ex)
            {

                // The raw exception message is always shown first, before the network and
                // maintenance checks add a second alert.
                await DisplayAlert("Alert", "sign up exception\n\n " + Ex.Message, "OK");

                if (Ex.Message.Contains("Unable to resolve host"))
                {

                    Ping myPing = new Ping();
                    PingReply reply = myPing.Send("8.8.8.8", 2000);

                    // The two status checks are exclusive, so exactly one follow-up alert appears
                    // after a host lookup failure.
                    if (reply.Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OKAY");

                    }

                    if (reply.Status != IPStatus.Success)
                    {
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "OKAY");


                    }

                }
            }
        }
    }
}
