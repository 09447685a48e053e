/*
 * Lets a signed-in user set a new six-character PIN from a modal page. SaveClicked runs the field
 * checks in order and stops at the first one that fails. It then PUTs the PIN and its confirmation
 * as JSON to the profile address of the number stored under "UserName". Only when the reply's
 * result is true does it store the new PIN in SecureStorage under "password" and close the page.
 * Otherwise the server's error or the exception message is shown and the page stays open.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    /// <summary>
    /// Changes the 6-digit PIN on the portal; opened as a modal page from My Profile.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPage : ContentPage
    {
        public ChangePasswordPage()
        {
            InitializeComponent();
        }

        async void CancelClicked(object sender, EventArgs args)
        {
            await Navigation.PopModalAsync(true);
        }

        async void SaveClicked(object sender, EventArgs args)
        {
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
            // This is an ordinal text comparison, so "123456" and "123456 " differ. Once both
            // fields match, checking the length of one below covers both.
            if (!object.Equals(EnteredPassword.Text, EnteredConfirmPassword.Text))
            {
                await DisplayAlert("Alert", "OOPS! Your Password " + EnteredPassword.Text + " and Confirmed Password " + EnteredConfirmPassword.Text + " do not match.", "OK");
                return;
            }
            // Exactly six characters pass; five or seven both stop here with the same message.
            if (EnteredPassword.Text.Length != 6)
            {
                await DisplayAlert("Alert", "OOPS! Your Password " + EnteredPassword.Text + " is too short, Please use a 6 digit password.", "OK");
                return;
            }
            try
            {
                string UserName = Preferences.Get("UserName", "null");
                // Newtonsoft keeps the property names as written, so the body is
                // {"password":…,"confirm":…}.
                var content = new StringContent(JsonConvert.SerializeObject(new NewUser { password = EnteredPassword.Text, confirm = EnteredConfirmPassword.Text }), Encoding.UTF8, "application/json");
                var client = new HttpClient()
                {
                    DefaultRequestHeaders = { { "x-api-key", "YOUR_API_KEY" } }
                };
                var response = await client.PutAsync(new Uri("https://api.portal.example/api2/access/profile/" + UserName), content);
                // The HTTP status is not looked at, so the JSON body alone decides success. A body
                // that is not JSON throws into the catch below.
                var result = JsonConvert.DeserializeObject<Response>(await response.Content.ReadAsStringAsync());
                if (result.result)
                {
                    await SecureStorage.SetAsync("password", EnteredPassword.Text);
                    await DisplayAlert("Update", "Your PIN has been changed", "OK");
                    await Navigation.PopModalAsync(true);
                }
                else
                {
                    await DisplayAlert("Alert", "Server Message: " + result.error, "OK");
                }
            }
            catch (Exception Ex)
            {
                await DisplayAlert("Exception", Ex.Message, "okay");
            }
        }

        class NewUser
        {
            public string password { get; set; }
            public string confirm { get; set; }
        }

        class Response
        {
            public bool result { get; set; }
            public string error { get; set; }
        }
    }
}
