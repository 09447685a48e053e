/*
 * Runs the sign-in screen: at start it asks for location and camera access, then sends a device
 * with no completed sign-up to the OTP page, signs in at once with a remembered password, or
 * offers biometrics. Sign-in calls the portal API and starts three background tasks. One stores
 * the user's estates and decides whether the profile is blocked, one waits for that list and then
 * caches estate metadata and newsletter state, and one registers the user with the messaging
 * service and signs them in there. These steps share state only through Preferences keys
 * (UserName, OneSignal, number, EstateList, ProfileBlocked) and the password in SecureStorage, so
 * each key must be written before another step reads it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Xamarin.Essentials;
using Permissions = Xamarin.Essentials.Permissions;
using Push;
using OneSignalSDK.Xamarin;
using System.Threading.Tasks;
using System.Text;
using System.Net.Http.Headers;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Shape of the JSON from the portal profile endpoint; Zero1 reads username, names and
        /// email from it to build the messaging-service requests.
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
        /// Wrapper returned by the profile endpoint; Zero1 goes on only when result is true, and
        /// otherwise reads nothing from profile.
        /// </summary>
        public class Profile
        {
            public bool result { get; set; }
            public ProfileData profile { get; set; }

        }
        public class BlockedArray
        {
            public bool result { get; set; }
        }
        /// <summary>
        /// Shape of the usermeta JSON: Blocked and Date drive the 30-day block window, and UUID is
        /// compared with this device's stored push id to spot a second device.
        /// </summary>
        public class GetBlockedArray
        {
            public bool result { get; set; }
            public bool Blocked { get; set; }
            public DateTime Date { get; set; }
            public string UUID { get; set; }
        }
        /// <summary>
        /// Body sent by UpdateBlocked in a PUT to usermeta; it keeps the same three fields that
        /// GetBlockedArray reads back.
        /// </summary>
        class blockedinfo
        {
            public bool Blocked { get; set; }
            public DateTime Date { get; set; }
            public string UUID { get; set; }
            public override string ToString()
            {
                return string.Format("{0}: {1}: {2}:", Blocked, Date, UUID);
            }
        }
        /// <summary>
        /// Generic portal reply; sign-in and password reset act only on result, and a failed
        /// sign-in shows error to the user.
        /// </summary>
        public class Response
        {
            public bool result { get; set; }
            public string message { get; set; }
            public string code { get; set; }
            public string error { get; set; }
        }
        /// <summary>
        /// One estate entry from the estates endpoint; id is put into the newsletter and metadata
        /// URLs, and name groups entries that belong to the same estate.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            public string keyword { get; set; }
            public string name { get; set; }
            public string description { get; set; }
        }
        public class EstateLists
        {
            public List<MyArray> Esates { get; set; }
        }
        /// <summary>
        /// One newsletter entry; only the first entry's date is read when checking for a new
        /// newsletter.
        /// </summary>
        public class NewslettersData
        {
            public string date { get; set; }
            public string title { get; set; }
            public string PDF { get; set; }
        }

        /// <summary>
        /// Sign-up body for the messaging service; Zero1 serialises it inside a {"Message": ...}
        /// wrapper.
        /// </summary>
        class NewZero1User
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public string DisplayName { get; set; }
            public string MSISDN { get; set; }
            public override string ToString()
            {
                return UserName + ": " + Password + ": " + DisplayName + ": " + MSISDN + ": ";
            }
        }
        /// <summary>
        /// Sign-in body for the messaging service, also sent inside a {"Message": ...} wrapper;
        /// AppId comes from APP_ID, which loginClicked sets.
        /// </summary>
        class Zero1UserSignin
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public string AppVersion { get; set; }
            public string AppId { get; set; }
            public string PlayerId { get; set; }

            public string MSISDN { get; set; }
            public string Email { get; set; }
            public string Name { get; set; }
            public string Surname { get; set; }
            public string DisplayName { get; set; }
            public int SolneTroUser { get; set; }
            public override string ToString()
            {
                return UserName + ": " + Password + ": " + AppVersion + ": " + AppId + ": " + PlayerId + ": " + MSISDN + ": " + Email + ": " + Name + ": " + Surname + ": " + DisplayName + ": " + SolneTroUser + ": ";
            }
        }
        /// <summary>
        /// Messaging-service sign-in reply; of its fields, only Token is kept (as Zero1Token).
        /// </summary>
        class Zero1UserSigninResponse
        {
            public string Result { get; set; }
            public string Token { get; set; }
            public string AppVersion { get; set; }
            public string AppId { get; set; }
            public string PlayerId { get; set; }
            public Zero1UserSigninResponseProfile Profile { get; set; }
            public string SOS { get; set; }
        }
        class Zero1UserSigninResponseProfile
        {
            public string UserName { get; set; }
            public string DisplayName { get; set; }
            public string MSISDN { get; set; }
            public string Email { get; set; }
        }

        /// <summary>
        /// Biometric kind reported by the platform service; it is set only on iOS, and
        /// GetAuthResults reads it to pick the branch.
        /// </summary>
        string AuthType;
        /// <summary>
        /// Zero means automatic sign-in with a remembered password is allowed; any other value set
        /// by the constructor stops AllowAccess from calling loginClicked on its own.
        /// </summary>
        int LoggedOutActive;
        /// <summary>
        /// True after a biometric success; loginClicked then accepts an empty password field and
        /// swaps in the stored password.
        /// </summary>
        bool BioClicked;

        /// <summary>
        /// Base address for the messaging service; "signup" or "signin" is appended to it.
        /// </summary>
        string Zero1URL = "https://messaging.example/uapi/";
        /// <summary>
        /// Placeholder push and app identifiers; loginClicked replaces them from the installed
        /// package name, and if no name matches these defaults are sent as they are.
        /// </summary>
        string REST_API_KEY = "0";
        string APP_ID = "0";
        string APPID = "0";
        /// <summary>
        /// Chains with zero, so a page built without arguments may sign in automatically.
        /// </summary>
        public LoginPage() : this(0)
        {
        }

        public LoginPage(int LoggedOut)
        {
            LoggedOutActive = LoggedOut;
            InitializeComponent();

            // FirstLoad is set to true every time the page is built.
            Preferences.Set("FirstLoad", true);
            // Both calls are async void and are not awaited, so the constructor goes on to the
            // version label before the permission prompts or the push id are done.
            PostOneSignalID();
            AllowAccess();
            string currentVersion = VersionTracking.CurrentVersion;
            VersionLabel.Text = "Version " + currentVersion;
        }

        /// <summary>
        /// Stores the push subscription's user id under "OneSignal"; sign-in, the block check and
        /// the messaging sign-in all read it as the device id. Any failure is swallowed, and later
        /// reads then fall back to their own default text.
        /// </summary>
        private async void PostOneSignalID()
        {
            try
            {

                Preferences.Set("OneSignal", OneSignalSDK.Xamarin.OneSignal.Default.PushSubscriptionState.userId);
            }
            catch (Exception e)
            {

            }
        }
        async void AllowAccess()
        {
            // Biometrics are offered by default unless the user has turned them off.
            bool UseBiometrics = Preferences.Get("UseBiometrics", true);
            // The camera status is only checked here; the request waits until after the location
            // steps, so the prompts appear one at a time.
            var status = await Permissions.CheckStatusAsync<Permissions.Camera>();

            // If the first request is not granted, location is requested a second time.
            PermissionStatus location = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

            if (location != PermissionStatus.Granted)
            {
                location = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }

            try
            {
                // A lowest-accuracy fetch with a one-second timeout serves only to surface a
                // missing GPS, disabled location services or a denied permission as an alert; the
                // position itself is thrown away.
                var request = new GeolocationRequest
                {
                    DesiredAccuracy = GeolocationAccuracy.Lowest,
                    Timeout = TimeSpan.FromSeconds(1)
                };
                await Geolocation.GetLocationAsync(request);
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Handle not supported on device exception
                DisplayAlert("No GPS Detected", "Your mobile device doesn't appear to have a GPS.", "OK");
            }
            catch (FeatureNotEnabledException fneEx)
            {
                // Handle not enabled on device exception
                DisplayAlert("Location service not enabled", "Your location service is disabled. Please enable your location services.", "OK");
            }
            catch (PermissionException pEx)
            {
                // Handle permission exception
                DisplayAlert("Location permission denied.", "Location service doesn't have permission to use your location. Please allow the app access to your location services.", "OK");
            }
            catch (Exception ex)
            {
                // Unable to get location
            }


            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.Camera>();
            }
            // Startup routing: with no saved user name, or an unfinished sign-up, the page is
            // replaced by the OTP page; with a remembered PIN it fills the field and may sign in;
            // otherwise it may start biometrics.
            bool RememberMyPinSet = Preferences.Get("RememberMyPinSet", false);
            // When nothing is stored, this fallback text stands in for the password, and
            // loginClicked tests for it to know that no login record exists.
            string password1stRun = await SecureStorage.GetAsync("password") ?? "No Password Saved for this account";
            string UserName = Preferences.Get("UserName", "null");
            bool SignUpCompleted = Preferences.Get("SignUpCompleted", false);

            if (UserName.Equals("null") || !SignUpCompleted)
            {

                var AppName = AppInfo.Name;

                await DisplayAlert("Welcome", "Welcome to " + AppName + ", Proceed to sign up.", "Okay");
                UseBiometrics = false;
                // Replacing MainPage drops this page, so the branches below never run for a new
                // device.
                Application.Current.MainPage = new NavigationPage(new OTP());
            }
            else
            {
                if (RememberMyPinSet)
                {
                    
                    RememberMyPin.IsToggled = true;
                    EnteredPassword.Text = password1stRun;
                    // Automatic sign-in is skipped when the page was opened with a non-zero
                    // LoggedOut value, so that signing out does not log straight back in.
                    if (LoggedOutActive == 0)
                    {
                        loginClicked(null, null);
                    }
                }
                else
                {
                    if (UseBiometrics)
                    {                        
                        RememberMyPin.IsToggled = false;
                        // Biometrics are tried only when no PIN is remembered, so the two
                        // automatic paths never both start sign-in.
                        checkBIO();
                    }
                }
            }
        }
        /// <summary>
        /// Starts a biometric prompt. On Android the result comes back as "Auth" messages through
        /// MessagingCenter; on iOS it is an awaited boolean. Both lead to loginClicked with
        /// BioClicked set.
        /// </summary>
        async void checkBIO()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                // When fingerprint is not enabled, the user is told to use the PIN and no prompt
                // is shown.
                if (DependencyService.Get<IBiometricAuthenticateService>().fingerprintEnabled())
                {
                    // The answer is heard from before the sensor starts, and only by this page.
                    MessagingCenter.Unsubscribe<string>("Auth", "Success");
                    MessagingCenter.Unsubscribe<string>("Auth", "Fail");
                    // A success message marks the login as biometric and starts sign-in with the
                    // stored password.
                    MessagingCenter.Subscribe<string>(
                "Auth", "Success", (sender) =>
                {
                        BioClicked = true;
                        loginClicked(null, null);
                    });

                    // A failure message is received but does nothing, so the page just stays ready
                    // for manual entry.
                    MessagingCenter.Subscribe<string>(
                     "Auth", "Fail", (sender) =>
                    {
                    });

                    await DependencyService.Get<IBiometricAuthenticateService>().AuthenticateUserIDWithTouchID();
                }
                else
                {
                    await DisplayAlert("Biometric Login Failed,Please use pin", "", "OK");
                }

            }

            if (Device.RuntimePlatform == Device.iOS)
            {
                // Only "TouchId" and "FaceId" start a prompt; "None" and any other value do
                // nothing.
                AuthType = DependencyService.Get<IBiometricAuthenticateService>().GetAuthenticationType();
                if (!AuthType.Equals("None"))
                {
                    if (AuthType.Equals("TouchId") || AuthType.Equals("FaceId"))
                    {
                        await GetAuthResults();
                    }
                }
            }
        }
        /// <summary>
        /// Awaits the platform prompt. On success it sets BioClicked and signs in; both kinds take
        /// the same path. On failure it clears BioClicked, so an empty password field is rejected
        /// again.
        /// </summary>
        async Task GetAuthResults()
        {
            bool AuthSuccess = await DependencyService.Get<IBiometricAuthenticateService>().AuthenticateUserIDWithTouchID();
            if (AuthSuccess)
            {
                if (AuthType.Equals("TouchId"))
                {
                    BioClicked = true;
                    loginClicked(null, null);
                }
                else if (AuthType.Equals("FaceId"))
                {
                    BioClicked = true;
                    loginClicked(null, null);
                }
            }
            else
            {
                BioClicked = false;
            }
        }

        /// <summary>
        /// Looks up the stored oauth_token and, when it is blank, stores the current tick count
        /// written in lowercase hex in its place. Any error is shown as an alert. It runs each time
        /// the page appears.
        /// </summary>
        async void GetId()
        {
            try
            {
                string url = Preferences.Get("oauth_token", "null");
                if (string.IsNullOrWhiteSpace(url))
                {
                    url = DateTime.Now.Ticks.ToString("x");
                    try
                    {
                        Preferences.Set("oauth_token", url);
                    }
                    catch (Exception e3)
                    {
                        await DisplayAlert("Exception", e3.Message, "OK");
                    }
                }
            }
            catch (Exception e)
            {
                await DisplayAlert("Exception", e.Message, "OK");
            }
        }
        /// <summary>
        /// Before opening sign-up, asks the portal's usermeta endpoint whether this user name is
        /// blocked. A reply containing "null" or equal to "false" means no record exists, and
        /// sign-up goes ahead. A request failure shows the error and stays on this page.
        /// </summary>
        private async void SignUpClicked(object sender, EventArgs args)
        {
            // With no saved name, the literal text "null" is appended to the URL.
            string SavedUserName = Preferences.Get("UserName", "null");


            HttpClient CheckUserMeta = new HttpClient();
            CheckUserMeta.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
            string result;
            try
            {
                result = await CheckUserMeta.GetStringAsync("https://portal.example/api2/access/usermeta/" + SavedUserName);
            }
            catch (Exception e)
            {
                await DisplayAlert("Exception", e.Message, "OK");
                return;
            }
            if (result.Contains("null") || result.Equals("false"))
            {
                Application.Current.MainPage = new NavigationPage(new OTP());
            }
            else
            {
                // A record that exists but has Blocked false also lets sign-up go ahead.
                GetBlockedArray UserMeta = JsonConvert.DeserializeObject<GetBlockedArray>(result);

                if (UserMeta.Blocked)
                {
                    await DisplayAlert("Account Blocked", "The account has been blocked due to too many devices assigned to the account. Signup is prohibited for another 30 days.", "Okay");
                }
                else
                {
                    Application.Current.MainPage = new NavigationPage(new OTP());
                }
            }

        }
        /// <summary>
        /// Asks the portal to email the saved password. "Failed" is the default that marks a device
        /// with no stored user name, so the user is told to sign up again.
        /// </summary>
        private async void ForgotPinClicked(object sender, EventArgs args)
        {
            string SavedUserName = Preferences.Get("UserName", "Failed");
            if (SavedUserName.Equals("Failed"))
            {
                await DisplayAlert("Password Reset Failed", "Please sign up again.", "OK");
            }
            else
            {
                try
                {
                    HttpClient SendPassword = new HttpClient();
                    // The loading animation starts before the request and is stopped on success or
                    // in the catch.
                    EpLoadingV(true);
                    SendPassword.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
                    string result = await SendPassword.GetStringAsync("https://portal.example/api2/access/password/password=" + SavedUserName);
                    Response json = JsonConvert.DeserializeObject<Response>(result);
                    if (json.result)
                    {
                        await DisplayAlert("Password Reset", "Your password has been emailed to you.", "OK");
                        EpLoadingV(false);
                    }


                }
                catch (Exception e)
                {
                    EpLoadingV(false);
                    // A host-resolution failure is split in two by pinging a public address with a
                    // two-second timeout. A reply means the device is online, so the portal is
                    // reported as down; no reply means the device itself is offline.
                    if (e.Message.Contains("Unable to resolve host"))
                    {
                        Ping myPing = new Ping();
                        string host = "8.8.8.8";
                        byte[] buffer = new byte[32];
                        int timeout = 2000;
                        PingOptions pingOptions = new PingOptions();
                        PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                        if (reply.Status == IPStatus.Success)
                        {
                            await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                        }
                        else
                        {
                            await DisplayAlert("Alert", "The device does not have a network connection", "CANCEL", "OK");
                        }

                    }
                    else
                    {
                        await DisplayAlert("Exception", e.Message.ToString(), "okay");
                    }
                }
            }
        }
        /// <summary>
        /// Each time the page appears, GetId runs again.
        /// </summary>
        protected override void OnAppearing()
        {
            GetId();

        }
        /// <summary>
        /// Sets the switch's thumb colour from its state: blue when on, grey when off.
        /// </summary>
        private void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            if (RememberMyPin.IsToggled)
            {
                RememberMyPin.ThumbColor = Color.FromHex("#2799fa");
            }
            else
            {
                RememberMyPin.ThumbColor = Color.FromHex("#dadada");
            }
        }
        /// <summary>
        /// Shows and animates the loader together, so the two never get out of step.
        /// </summary>
        private void EpLoadingV(bool state)
        {
            EPloading.IsVisible = state;
            EPloading.IsAnimationPlaying = state;
        }

        /// <summary>
        /// Signs the user in to the messaging service, creating an account there the first time. It
        /// reads the portal profile, posts a sign-up if no Zero1Username is stored, then posts a
        /// sign-in and stores its token. Every failure is only written to the debug log, so sign-in
        /// in the UI never waits on it or fails because of it.
        /// </summary>
        public async Task<object> Zero1()
        {
            string SavedUserName = Preferences.Get("UserName", "Failed");
            string SavedPassword = await SecureStorage.GetAsync("password") ?? "No Password Saved for this account";
            string OneSignalID = Preferences.Get("OneSignal", "No ID Found");

            try
            {
                HttpClient ProfileClient = new HttpClient();
                ProfileClient.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
                string ProfileJson = await ProfileClient.GetStringAsync("https://portal.example/api2/access/profile/" + SavedUserName);
                Profile json = JsonConvert.DeserializeObject<Profile>(ProfileJson);
                // The messaging service is contacted only when the portal returns a profile.
                if (json.result)
                {
                    HttpClient Zero1client = new HttpClient();
                    // All messaging-service calls send HTTP Basic authentication built from a
                    // fixed "user:password" pair encoded as Base64.
                    byte[] toEncodeAsBytes
                                      = ASCIIEncoding.ASCII.GetBytes("app:ZERO1_PASSWORD_PLACEHOLDER");

                    Zero1client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                                               Convert.ToBase64String(toEncodeAsBytes));
                    // The long default value means "no messaging account recorded yet"; when it is
                    // returned, a sign-up is posted first.
                    string Zero1Username = Preferences.Get("Zero1Username", "NoSuchUser1236759263498dv9fbfd98");
                    if (Zero1Username.Equals("NoSuchUser1236759263498dv9fbfd98"))
                    {
                        NewZero1User NewUser = new NewZero1User();
                        NewUser.UserName = json.profile.username;
                        NewUser.DisplayName = json.profile.firstname + " " + json.profile.lastname;
                        NewUser.MSISDN = json.profile.username;
                        NewUser.Password = SavedPassword;
                        var NewUserRequestBody = "{\"Message\":" + JsonConvert.SerializeObject(NewUser) + "}";
                        var httpContentNewUSer = new StringContent(NewUserRequestBody, Encoding.UTF8, "application/json");

                        HttpResponseMessage Zero1NewUserAPIResponse = await Zero1client.PostAsync(Zero1URL + "signup", httpContentNewUSer);
                        if (Zero1NewUserAPIResponse.IsSuccessStatusCode)
                        {
                            // The user name is saved only on a success status. On failure the
                            // default value stays, the sign-in below is skipped, and the next
                            // login tries the sign-up again.
                            Preferences.Set("Zero1Username", NewUser.UserName);
                            Zero1Username = NewUser.UserName;
                        }
                    }

                    // Runs both after a new sign-up and for a user already registered.
                    if (!Zero1Username.Equals("NoSuchUser1236759263498dv9fbfd98"))
                    {
                        int number = Preferences.Get("number", -1);
                        string AppVersion = VersionTracking.CurrentVersion;
                        Zero1UserSignin UserSignin = new Zero1UserSignin();
                        UserSignin.UserName = json.profile.username;
                        UserSignin.Password = SavedPassword;
                        UserSignin.AppVersion = AppVersion;
                        UserSignin.AppId = APP_ID;
                        UserSignin.PlayerId = OneSignalID;
                        UserSignin.MSISDN = json.profile.username;
                        UserSignin.Email = json.profile.email;
                        UserSignin.Name = json.profile.firstname;
                        UserSignin.Surname = json.profile.lastname;
                        UserSignin.DisplayName = json.profile.firstname + json.profile.lastname;
                        UserSignin.SolneTroUser = 0;
                        // The body is built by wrapping the serialised object in a "Message"
                        // property, for example {"Message":{"UserName":...}}.
                        var httpContentUserSignin = "{\"Message\":" + JsonConvert.SerializeObject(UserSignin) + "}";
                        var Zero1SignUpHttpContent = new StringContent(httpContentUserSignin, Encoding.UTF8, "application/json");

                        HttpResponseMessage Zero1SignUpAPIResponse = await Zero1client.PostAsync(Zero1URL + "signin", Zero1SignUpHttpContent);
                        string jsonZero1SignUpAPIResponse = await Zero1SignUpAPIResponse.Content.ReadAsStringAsync();

                        // The raw sign-in reply is stored under "TestData" whatever the status
                        // code.
                        Preferences.Set("TestData", jsonZero1SignUpAPIResponse);
                        if (Zero1SignUpAPIResponse.IsSuccessStatusCode)
                        {

                            Zero1UserSigninResponse ZeroSignUpResponse = JsonConvert.DeserializeObject<Zero1UserSigninResponse>(jsonZero1SignUpAPIResponse);
                            // Zero1Token is replaced only on a success status; otherwise the
                            // earlier token stays.
                            Preferences.Set("Zero1Token", ZeroSignUpResponse.Token);
                        }
                    }
                }


            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("Zero1 Error :" + e);

            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// For each estate in the stored estate list, fetches the newest newsletter date and the
        /// metadata string, and stores the metadata under MetaData0, MetaData1 and so on. It does
        /// nothing until GetEstatesTask has stored EstateList, which is why loginClicked chains it
        /// after that task.
        /// </summary>
        public async Task<object> GetMetaDataTask()
        {

            string EstateList = Preferences.Get("EstateList", "SelectEstate");
            if (!EstateList.Equals("SelectEstate"))
            {
                int count = 0;
                List<MyArray> EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(EstateList);
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");

                // Runs of entries next to each other with the same name are fetched once, through
                // the last entry of the run. For names [A, A, B], index 0 is skipped, index 1's id
                // is stored as MetaData0 and index 2's id as MetaData1.
                for (int x = 0; x < EstateListsInfo.Count; x++)
                {
                    // The last entry has no next entry to compare with, so it is always fetched.
                    if (x == EstateListsInfo.Count - 1)
                    {
                        string NewsLetterList2 = await client.GetStringAsync("https://portal.example/api2/access/newsletters/" + EstateListsInfo[x].id);
                        if (!NewsLetterList2.Equals("[]"))
                        {
                            List<NewslettersData> JsonnewsletterResponce = JsonConvert.DeserializeObject<List<NewslettersData>>(NewsLetterList2);

                            // Only the first newsletter's date is checked. When no date has been
                            // stored yet, the default is that same date, so the first check just
                            // records it.
                            DateTime newsLetterDate = DateTime.Parse(JsonnewsletterResponce[0].date);
                            DateTime checkeddate = Preferences.Get("LastCheckedDate", newsLetterDate);
                            // A stored date earlier than the newest newsletter sets NewNewsLetter
                            // and leaves the stored date as it is; a later stored date changes
                            // nothing.
                            if (checkeddate == newsLetterDate)
                            {
                                Preferences.Set("LastCheckedDate", newsLetterDate);

                            }
                            else if (checkeddate < newsLetterDate)
                            {
                                Preferences.Set("NewNewsLetter", true);
                            }
                        }
                        string GetMETA = await client.GetStringAsync("https://portal.example/api2/access/meta/" + EstateListsInfo[x].id);

                        Preferences.Set("MetaData" + count.ToString(), GetMETA);
                    }
                    else
                    {
                        // The entry is skipped when the next one has the same name, so only the
                        // last entry of that run is fetched.
                        if (EstateListsInfo[x].name.Equals(EstateListsInfo[x + 1].name))
                        {

                        }
                        else
                        {
                            string NewsLetterList = await client.GetStringAsync("https://portal.example/api2/access/newsletters/" + EstateListsInfo[x].id);
                            if (!NewsLetterList.Equals("[]"))
                            {
                                List<NewslettersData> JsonnewsletterResponce = JsonConvert.DeserializeObject<List<NewslettersData>>(NewsLetterList);

                                DateTime newsLetterDate = DateTime.Parse(JsonnewsletterResponce[0].date);
                                DateTime checkeddate = Preferences.Get("LastCheckedDate", newsLetterDate);
                                if (checkeddate == newsLetterDate)
                                {
                                    Preferences.Set("LastCheckedDate", newsLetterDate);

                                }
                                else if (checkeddate < newsLetterDate)
                                {
                                    Preferences.Set("NewNewsLetter", true);
                                }

                            }
                            string GetMETA = await client.GetStringAsync("https://portal.example/api2/access/meta/" + EstateListsInfo[x].id);
                            Preferences.Set("MetaData" + count.ToString(), GetMETA);
                            count++;
                        }
                    }
                }
                // MetaDataCount tells readers how many MetaData keys to look at.
                Preferences.Set("MetaDataCount", count);

            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Fetches the user's estates and stores their ids, names and descriptions under indexed
        /// keys along with a SignleEstate mode. It then checks usermeta to set ProfileBlocked.
        /// Finally it writes EstateList and the count "number", which the sign-in loop polls and
        /// GetMetaDataTask reads. Nothing is stored when the reply has no "id" in it.
        /// </summary>
        public async Task<object> GetEstatesTask()
        {
            string SavedUserName = Preferences.Get("UserName", "Failed");
            string OneSignalID = Preferences.Get("OneSignal", "No ID Found");

            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
            if (!SavedUserName.Equals("Failed"))
            {
                string EstateList = await client.GetStringAsync("https://portal.example/api2/access/estates/" + SavedUserName);
                // A reply without "id" counts as no estates, so "number" stays unset and sign-in
                // reports the profile as not registered.
                if (EstateList.Contains("id"))
                {
                    List<MyArray> EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(EstateList);

                    // SignleEstate is 1 for a single entry, 2 when every entry has the same name,
                    // and 3 when any two neighbours differ. For [A, A] the mode is 2 with KW0 and
                    // KW1 stored; for [A, A, B] it is set to 2 at index 0, then 3 at index 1, and
                    // the loop stops.
                    for (int x = 0; x <= EstateListsInfo.Count - 1; x++)
                    {
                        if (EstateListsInfo.Count == 1)
                        {
                            Preferences.Set("SignleEstate", 1);
                            Preferences.Set("SignleEstateKW", EstateListsInfo[x].id);
                            Preferences.Set("KW" + x.ToString(), EstateListsInfo[x].id);
                            Preferences.Set("SignleEstateName", EstateListsInfo[x].name);
                            Preferences.Set("CodeTypeDescription" + x.ToString(), EstateListsInfo[x].description);
                        }
                        else
                        {
                            // The last entry also sets SignleEstateName and SignleEstateKW, so
                            // with several estates the values stored are those of the final entry.
                            if (x == EstateListsInfo.Count - 1)
                            {
                                Preferences.Set("KW" + x.ToString(), EstateListsInfo[x].id);
                                Preferences.Set("SignleEstateName", EstateListsInfo[x].name);
                                Preferences.Set("SignleEstateKW", EstateListsInfo[x].id);
                                Preferences.Set("CodeTypeDescription" + x.ToString(), EstateListsInfo[x].description);

                                break;
                            }
                            else
                            {
                                if (EstateListsInfo[x].name.Equals(EstateListsInfo[x + 1].name))
                                {
                                    Preferences.Set("SignleEstate", 2);
                                    Preferences.Set("KW" + x.ToString(), EstateListsInfo[x].id);
                                    Preferences.Set("SignleEstateName", EstateListsInfo[x].name);
                                    Preferences.Set("CodeTypeDescription" + x.ToString(), EstateListsInfo[x].description);
                                }
                                else
                                {
                                    // The loop stops at the first change of name, so KW keys are
                                    // written only for entries before that point.
                                    Preferences.Set("SignleEstate", 3);
                                    break;
                                }
                            }
                        }
                    }
                    string UserMetaResult = await client.GetStringAsync("https://portal.example/api2/access/usermeta/" + SavedUserName);
                    // No usermeta record means not blocked, and that state is also pushed back to
                    // the portal.
                    if (UserMetaResult.Contains("null") || UserMetaResult.Equals("false"))
                    {
                        Preferences.Set("ProfileBlocked", false);
                        UpdateBlocked(false);
                    }
                    else
                    {
                        GetBlockedArray ApiCheck = JsonConvert.DeserializeObject<GetBlockedArray>(UserMetaResult);

                        if (ApiCheck.Blocked)
                        {
                            Preferences.Set("ProfileBlocked", true);

                            // A block ends 30 days after its recorded date (compared in UTC); the
                            // flag is cleared here and on the server.
                            if (ApiCheck.Date.AddDays(30) < DateTime.UtcNow)
                            {
                                Preferences.Set("ProfileBlocked", false);
                                UpdateBlocked(false);
                            }
                        }
                        else
                        {
                            // An unblocked record whose device id differs from this device's push
                            // id marks the profile blocked, so the account stays tied to the first
                            // device recorded.
                            if (!ApiCheck.UUID.Equals(OneSignalID))
                            {
                                Preferences.Set("ProfileBlocked", true);
                                // UpdateBlocked is async void, so this task goes on to store the
                                // estate list without waiting for the PUT to finish.
                                UpdateBlocked(true);
                            }
                        }
                    }
                    // These two keys are written last, so by the time the sign-in loop sees
                    // "number" the block flags above have already been set.
                    Preferences.Set("EstateList", EstateList);
                    Preferences.Set("number", EstateListsInfo.Count);

                }
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Checks the password and the saved name, signs in at the portal, starts the background
        /// tasks, waits for the estate count and the block decision, then either opens the app
        /// shell or explains what stops the user. Sender and args are unused, so AllowAccess and
        /// biometrics call it with nulls.
        /// </summary>
        private async void loginClicked(object sender, EventArgs args)
        {
            string savedpassword = await SecureStorage.GetAsync("password") ?? "No Password Saved for this account";
            string OneSignalID = Preferences.Get("OneSignal", "No ID Found");
            bool Profileblocked = Preferences.Get("ProfileBlocked", false);
            string SavedUserName = Preferences.Get("UserName", "Failed");
            // -1 means no estate count has been stored yet, either on a first login or because no
            // estates were found.
            int Estates = Preferences.Get("number", -1);

            // The installed package name chooses which push key and app identifiers are sent with
            // the sign-in request.
            if (AppInfo.PackageName.Equals("com.alderex.Solnetro"))
            {
                REST_API_KEY = "REST_API_KEY_PLACEHOLDER_1".ToLower();
                APP_ID = "APP_ID_PLACEHOLDER_1".ToLower();
                APPID = "solnetro";
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.jalvirel"))
            {
                REST_API_KEY = "REST_API_KEY_PLACEHOLDER_2".ToLower();
                APP_ID = "APP_ID_PLACEHOLDER_2".ToLower();
                APPID = "jalvirel";
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.lorlero"))
            {
                REST_API_KEY = "REST_API_KEY_PLACEHOLDER_3".ToLower();
                APP_ID = "APP_ID_PLACEHOLDER_3".ToLower();
                APPID = "lorlero";
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.minedoreco"))
            {
                REST_API_KEY = "REST_API_KEY_PLACEHOLDER_4".ToLower();
                APP_ID = "APP_ID_PLACEHOLDER_4".ToLower();
                APPID = "minedoreco";
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.minedorgolf"))
            {
                REST_API_KEY = "REST_API_KEY_PLACEHOLDER_5".ToLower();
                APP_ID = "APP_ID_PLACEHOLDER_5".ToLower();
                APPID = "minedorgolf";
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.syrevel"))
            {
                REST_API_KEY = "REST_API_KEY_PLACEHOLDER_6".ToLower();
                APP_ID = "APP_ID_PLACEHOLDER_6".ToLower();
                APPID = "syrevel";
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.ixrovel"))
            {
                REST_API_KEY = "REST_API_KEY_PLACEHOLDER_7".ToLower();
                APP_ID = "APP_ID_PLACEHOLDER_7".ToLower();
                APPID = "ixrovel";
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.miviren"))
            {
                REST_API_KEY = "REST_API_KEY_PLACEHOLDER_8".ToLower();
                APP_ID = "APP_ID_PLACEHOLDER_8".ToLower();
                APPID = "MiviRen";
            }


            // An empty field is allowed only after a biometric success, since the stored password
            // is swapped in below.
            if (string.IsNullOrWhiteSpace(EnteredPassword.Text) && !BioClicked)
            {
                await DisplayAlert("Please Enter a Password", "Password Field cannot be blank", "CANCEL", "OK");
            }
            else if (string.IsNullOrWhiteSpace(SavedUserName))
            {
                await DisplayAlert("Alert", "Oh No This device doesnt seem be registered to a valid solnetro account, Please register", "CANCEL", "OK");
            }
            else if (SavedUserName.Contains("Failed"))
            {
                await DisplayAlert("Alert", "Oh No This device doesnt seem be registered to a valid solnetro account, Please register", "CANCEL", "OK");
            }
            else
            {
                if (!SavedUserName.Contains("Failed"))
                {
                    try
                    {

                        if(Estates== -1)
                        {
                            // Not awaited, so the alert stays on screen while sign-in goes on.
                            DisplayAlert("Checking Estates", "Checking what estates your profile is registered to. Please note if you have recently registered your profile may take a couple of minutes to reflect.", "Okay");
                        }

                        HttpClient client = new HttpClient();
                        EpLoadingV(true);
                        // A biometric success with nothing in SecureStorage cannot sign in, so the
                        // flag is cleared and the user must type the password.
                        if (savedpassword.Contains("No Password Saved for this account") && BioClicked)
                        {
                            await DisplayAlert("Login", "Please login using your password, the biometric authentication has no login record.", "Okay");
                            BioClicked = false;
                            EpLoadingV(false);
                            return;
                        }
                        else
                        {
                            if (BioClicked)
                            {
                                EnteredPassword.Text = savedpassword;
                            }
                        }
                        string currentVersion = VersionTracking.CurrentVersion;

                        client.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
                        // Credentials are sent as URL query values; the user name and password are
                        // escaped, and the push id, version and keys are sent as they are.
                        string SigninResult = await client.GetStringAsync("https://portal.example/api2/access/signin?username=" + Uri.EscapeDataString(SavedUserName) + "&password=" + Uri.EscapeDataString(EnteredPassword.Text) + "&push_id=" + OneSignalID + "&push_api_key=" + REST_API_KEY + "&rest_api_key=" + REST_API_KEY + "&app_version=" + currentVersion + "&player_id=" + OneSignalID + "&appId=" + APPID + "&device_id=" + OneSignalID + "&app_id=" + APP_ID);
                        Response json = JsonConvert.DeserializeObject<Response>(SigninResult);


                        // The metadata is read from the estate list, so it is fetched once the
                        // estate task has stored that list.
                        Task<object> EstatesTask = Task.Run(() =>
                        {
                            return GetEstatesTask();
                        });

                        // Not awaited: metadata loading goes on after this method has moved to
                        // another page.
                        Task.Run(async () =>
                        {
                            await EstatesTask;
                            return await GetMetaDataTask();
                        });

                        // Not awaited either; the messaging-service sign-in runs apart from the UI
                        // result.
                        Task.Run(() =>
                        {
                            return Zero1();
                        });

                        int WhileCount = 0;
                        // Waits up to about five seconds (101 pauses of 50 ms) for the estate task
                        // to store "number". If it is still -1 when the wait ends, the
                        // profile-not-registered branch is taken.
                        while (Estates == -1)
                        {

                            Estates = Preferences.Get("number", -1);
                            WhileCount++;
                            await Task.Delay(50);
                            if (WhileCount > 100)
                            {
                                break;
                            }
                        }

                        // The estate task also decides whether the profile is blocked, so that flag
                        // is read once the task has ended.
                        try { await EstatesTask; } catch (Exception) { }
                        // The flag is read again because the value read at the top of this method
                        // may be from before this login's check.
                        Profileblocked = Preferences.Get("ProfileBlocked", false);

                        EpLoadingV(false);
                        if (json.result)
                        {
                            // The typed (or swapped-in) password is saved only after the portal
                            // accepts it, so biometrics and the remembered PIN always reuse a
                            // password that worked.
                            await SecureStorage.SetAsync("password", EnteredPassword.Text);
                            // The switch state at a successful login decides whether the next
                            // start signs in automatically.
                            if (RememberMyPin.IsToggled)
                            {
                                Preferences.Set("RememberMyPinSet", true);
                            }
                            else
                            {
                                Preferences.Set("RememberMyPinSet", false);
                            }
                            // A blocked profile is stopped even with valid credentials.
                            if (Profileblocked)
                            {
                                await DisplayAlert("Profile Blocked", "Your profile has been used to login with multiple devices, this is not allowed. Please wait 30 days before attempting to sign in again", "Okay");
                            }
                            else
                            {
                                if (Estates == -1)
                                {
                                    await DisplayAlert("Profile Not Registered", "Your cell phone number:" + SavedUserName + " is not registered with any estate, please contact your HOA to make sure they have correctly captured your cell phone number.", "Okay");
                                }
                                else
                                {

                                    Application.Current.MainPage = new AppShell();
                                }
                            }
                        }
                        else
                        {
                            await DisplayAlert("Login Failed", "Server Message: " + json.error, "OK");

                        }

                    }
                    catch (Exception e)
                    {
                        // Handled as in ForgotPinClicked: a ping decides between a network error
                        // and no connection at all.
                        EpLoadingV(false);
                        if (e.Message.Contains("Unable to resolve host"))
                        {
                            Ping myPing = new Ping();
                            string host = "8.8.8.8";
                            byte[] buffer = new byte[32];
                            int timeout = 2000;
                            PingOptions pingOptions = new PingOptions();
                            PingReply reply = myPing.Send(host, timeout, buffer, pingOptions);
                            if (reply.Status == IPStatus.Success)
                            {
                                await DisplayAlert("Network Error", "Please check your network connection and try again.", "OK");
                            }
                            else
                            {
                                await DisplayAlert("No Network", "The device does not have a network connection.", "CANCEL", "OK");
                            }

                        }
                        else
                        {
                            await DisplayAlert("Exception", e.Message.ToString(), "okay");
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Please Sign Up", "There appears to be an issue on the account. Please press the Register button and complete the registration.", "Okay");
                }

            }
        }

        /// <summary>
        /// Sends the block state, the current UTC time and this device's push id to usermeta with a
        /// PUT. It is async void, so callers continue at once, and failures are only written to the
        /// debug log.
        /// </summary>
        async void UpdateBlocked(bool blocked)
        {
            string SavedUserName = Preferences.Get("UserName", "Failed");

            var PostBody = JsonConvert.SerializeObject(new blockedinfo()
            {
                Blocked = blocked,
                Date = DateTime.UtcNow,
                UUID = Preferences.Get("OneSignal", null)
            });

            var httpContent = new StringContent(PostBody, Encoding.UTF8, "application/json");
            var url = new Uri("https://portal.example/api2/access/usermeta/" + SavedUserName);

            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
            try
            {
                HttpResponseMessage response = await client.PutAsync(url, httpContent);
                string UserMetaResult = await response.Content.ReadAsStringAsync();

                BlockedArray ApiCheck = JsonConvert.DeserializeObject<BlockedArray>(UserMetaResult);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("Blocked update error :" + e);
            }
        }
    }
}
