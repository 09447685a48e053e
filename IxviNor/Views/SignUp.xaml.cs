/*
 * Implements a Xamarin.Forms sign-up page that validates the entered details in SignUpClicked and
 * then registers the user through SignUpPush. SignUpPush posts a JSON NewUser with an API key
 * header. On a true result it calls a confirm endpoint with the returned code and, when the reply
 * contains the expected phrase, stores the password, marks sign-up complete and opens the login
 * page. A false result that is not an email error deletes the user by phone number and retries the
 * whole registration once. The phone number comes from Preferences in OnAppearing, and network
 * errors are told apart from server downtime with a ping.
 */
using System;
using System.Windows.Input;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Text;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignUp : ContentPage
    {
        /// <summary>
        /// The getter builds a new Command on every read, and the url argument is ignored; XAML
        /// reaches this through the page-level BindingContext and only shows the terms text.
        /// </summary>
        public ICommand TapCommand => new Command<string>(async (url) =>
        {
            await DisplayAlert("Terms", "I agree and acknowledge that Northgate Access will not be liable for any loss or damage sustained for whatsoever reason and from whatsoever cause under any circumstances, as a result of the use by me of this App including all its features. I hereby indemnify Northgate Access for any and all claims that may arise as a consequence hereof, from whomsoever and whatsoever cause.", "Okay");
        });

        /// <summary>
        /// Filled in OnAppearing from the "UserName" preference, falling back to "default_value"
        /// when no entry exists; it is sent as the mobile field and is also the key for the
        /// delete-and-retry path.
        /// </summary>
        string PhoneNumber;

        public SignUp()
        {
            InitializeComponent();
            // The page is its own binding context, so bindings in the XAML resolve against
            // TapCommand on this class.
            BindingContext = this;
        }

        protected override void OnAppearing()

        {
            // Re-read on every appearance, so a changed preference is picked up before the next
            // sign-up attempt.
            PhoneNumber = Preferences.Get("UserName", "default_value");
            EnteredMobile.Text = "SIGN UP: " + PhoneNumber;
        }

        async Task SignUpPush()
        {
            try
            {
                defaultActivityIndicator.IsEnabled = true;
                NewUser NewUser = new NewUser();
                NewUser.firstname = EnteredFirstName.Text;
                NewUser.lastname = EnteredLastName.Text;
                NewUser.mobile = PhoneNumber;
                NewUser.email = EnteredEmail.Text;
                NewUser.password = EnteredPassword.Text;
                NewUser.confirm = EnteredConfirmPassword.Text;

                // Spaces are stripped from the email before serialization; SignUpClicked has
                // already rejected blank text, so Text is non-null on that path.
                NewUser.email = NewUser.email.Replace(" ", string.Empty);
                string json = JsonConvert.SerializeObject(NewUser);
                StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

                Uri uri = new Uri("https://portal.residence-hub.example/api2/access/signup?");

                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");

                HttpResponseMessage response = await client.PostAsync(uri, content);
                // The body is deserialized before the status is checked, so a non-JSON body throws
                // into the catch block even when the status is an error.
                ReceivedData ReceivedData = JsonConvert.DeserializeObject<ReceivedData>(await response.Content.ReadAsStringAsync());

                // A non-success status shows nothing; control falls through to reset the
                // indicator.
                if (response.IsSuccessStatusCode)

                {
                    if (ReceivedData.result)
                    {
                        // GetStringAsync throws on a non-success status, which lands in the catch
                        // block below.
                        String response2 = await client.GetStringAsync("https://portal.residence-hub.example/api2/access/confirm/" + ReceivedData.code);
                        // Completion is decided only by this exact substring; any other reply
                        // falls through silently without navigating.
                        if (response2.Contains("You may now log in with your app."))

                        {
                            await SecureStorage.SetAsync("password", EnteredPassword.Text);
                            Preferences.Set("SignUpCompleted", true);
                            await DisplayAlert("Successful", "Registration successful, should you receive an email requesting account confirmation please kindly disregard the email. You will be redirected to the login page, please login using your 6 digit password.", "OK");

                            // Replacing MainPage discards this page's navigation stack, so the
                            // user cannot navigate back into sign-up.
                            Application.Current.MainPage = new NavigationPage(new LoginPage(0));
                        }
                    }
                    else if (ReceivedData.error != null && ReceivedData.error.Contains("is not a valid email address"))
                    {
                        // This branch is tested before the generic false-result branch, so an
                        // invalid email never triggers the delete-and-retry sequence.
                        await DisplayAlert("Email Error", EnteredEmail.Text + " is not a valid email address", "CANCEL", "OK");
                    }
                    else if (ReceivedData.result == false)
                    {
                        // A false result here is handled by deleting any user stored under this
                        // phone number and then posting the same NewUser once more; if the delete
                        // result is false, nothing further happens.
                        HttpResponseMessage deleteResponse = await client.DeleteAsync("https://portal.residence-hub.example/api2/access/user/" + PhoneNumber);
                        ReceivedData DeleteResult = JsonConvert.DeserializeObject<ReceivedData>(await deleteResponse.Content.ReadAsStringAsync());
                        if (DeleteResult.result)
                        {
                            // The same NewUser is reused, so the already space-stripped email is
                            // sent again.
                            json = JsonConvert.SerializeObject(NewUser);
                            content = new StringContent(json, Encoding.UTF8, "application/json");

                            uri = new Uri("https://portal.residence-hub.example/api2/access/signup?");

                            // A fresh client is built with the same API key header before the
                            // retry post.
                            client = new HttpClient();
                            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");

                            response = await client.PostAsync(uri, content);
                            ReceivedData = JsonConvert.DeserializeObject<ReceivedData>(await response.Content.ReadAsStringAsync());
                            if (ReceivedData.result)
                            {
                                String response2 = await client.GetStringAsync("https://portal.residence-hub.example/api2/access/confirm/" + ReceivedData.code);
                                if (response2.Contains("You may now log in with your app."))
                                {
                                    await SecureStorage.SetAsync("password", EnteredPassword.Text);

                                    Preferences.Set("SignUpCompleted", true);
                                    // UserName is written back with the same phone number, so
                                    // later reads of that preference keep returning it.
                                    Preferences.Set("UserName", PhoneNumber);

                                    // The flag was just set to true, so done is normally true at
                                    // once and the loop is skipped; otherwise it rewrites the flag
                                    // every 100 ms until it reads back true.
                                    bool done = Preferences.Get("SignUpCompleted", false);
                                    while (!done)
                                    {
                                        done = Preferences.Get("SignUpCompleted", false);
                                        await Task.Delay(50);
                                        Preferences.Set("SignUpCompleted", true);
                                        await Task.Delay(50);
                                    }

                                    // The indicator is cleared before the alert on this path,
                                    // whereas the first success path leaves it enabled until
                                    // navigation.
                                    defaultActivityIndicator.IsEnabled = false;
                                    await DisplayAlert("Successful", "Registration successful, should you receive an email requesting account confirmation please kindly disregard the email. You will be redirected to the login page, please login using your 6 digit password.", "OK");

                                    Application.Current.MainPage = new NavigationPage(new LoginPage(0));
                                }
                            }
                        }
                    }
                }

                // Reached on every path through the try block that does not throw, including
                // silent failures.
                defaultActivityIndicator.IsEnabled = false;
            }
            catch (Exception Ex)
            {
                await DisplayAlert("Alert", "sign up exception" + "\n" + "\n " + Ex.Message, "OK");

                // A host resolution failure is detected only by the text of the exception message.
                if (Ex.Message.Contains("Unable to resolve host"))//No interner or api is down
                {
                    System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                    // Pings a fixed public host with a 2000 ms timeout. Success means the device
                    // has connectivity, so the failure is reported as server maintenance.
                    System.Net.NetworkInformation.PingReply pingresult = ping.Send("8.8.8.8", 2000);

                    if (pingresult.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OKAY");
                    }
                    else
                    {
                        await DisplayAlert("Alert", "The device doesn't have a network connection", "OKAY");
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure shows its alert and returns. For
        /// example, a blank last name is reported even when the email is also blank.
        /// </summary>
        async void SignUpClicked(object sender, EventArgs args)
        {
            try
            {

                if (string.IsNullOrWhiteSpace(EnteredFirstName.Text))
                {
                    await DisplayAlert("Alert", "OOPS! Please enter your first name, first name field cannot be blank.", "OK");
                    return;
                }

                if (string.IsNullOrWhiteSpace(EnteredLastName.Text))
                {
                    await DisplayAlert("Alert", "OOPS! Please enter your last name, last name field cannot be blank.", "OK");
                    return;
                }
                if (string.IsNullOrWhiteSpace(EnteredEmail.Text))
                {
                    await DisplayAlert("Alert", "OOPS! Please enter your email address, email address field cannot be blank.", "OK");
                    return;
                }

                if (string.IsNullOrWhiteSpace(EnteredPassword.Text))
                {
                    await DisplayAlert("Alert", "OOPS! Please enter your Password, Password  field cannot be blank.", "OK");
                    return;
                }
                if (string.IsNullOrWhiteSpace(EnteredConfirmPassword.Text))
                {
                    await DisplayAlert("Alert", "OOPS! Please enter your Confirm Password,Confirm Password  field cannot be blank.", "OK");
                    return;
                }
                // object.Equals on two strings compares them ordinally and case-sensitively; both
                // are non-blank here because of the checks above.
                if (!object.Equals(EnteredPassword.Text, EnteredConfirmPassword.Text))
                {
                    await DisplayAlert("Alert", "OOPS! Your Password " + EnteredPassword.Text + " and Confirmed Password " + EnteredConfirmPassword.Text + " do not match.", "OK");
                    return;
                }
                // Only a length of exactly 6 passes; the characters are not checked to be digits.
                if (EnteredPassword.Text.Length != 6)
                {
                    await DisplayAlert("Alert", "OOPS! Your Password " + EnteredPassword.Text + " is too short, Please use a 6 digit password.", "OK");
                    return;
                }
                if (TsandCsCheckBox.IsToggled == false)
                {
                    await DisplayAlert("Alert", "OOPS! Please Agree to The Terms and Conditions", "OK");
                    return;
                }
                // The button is disabled while the request runs to block repeat submissions.
                // SignUpPush catches its own exceptions, so the button is normally re-enabled
                // afterwards.
                SignUpButton.IsEnabled = false;

                await SignUpPush();

                SignUpButton.IsEnabled = true;
            }
            catch (Exception)
            {
                await DisplayAlert("Alert", "Exception found", "OK");
            }
        }

        /// <summary>
        /// The shape shared by the signup and delete JSON replies. result selects the branch, code
        /// is appended to the confirm address, and error is scanned for the invalid-email text.
        /// </summary>
        public class ReceivedData
        {
            public bool result { get; set; }
            public string message { get; set; }
            public string code { get; set; }
            public string error { get; set; }
        }

        /// <summary>
        /// The property names are serialized unchanged, so the lowercase names become the JSON keys
        /// the signup endpoint receives.
        /// </summary>
        class NewUser
        {
            public string firstname { get; set; }
            public string lastname { get; set; }
            public string mobile { get; set; }
            public string email { get; set; }
            public string password { get; set; }
            public string confirm { get; set; }

            public override string ToString()
            {
                // Joins every field, including both password fields, with ": " separators and a
                // trailing colon.
                return $"{firstname}: {lastname}: {mobile}: {email}: {password}: {confirm}:";
            }
        }
    }
}
