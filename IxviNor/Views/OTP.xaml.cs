/*
 * Confirms a resident's cell number in two steps against the portal's otp endpoint. SendPinClicked
 * asks for a one-time PIN to be sent, and VerifyClicked checks the PIN the user typed. Both strip
 * spaces from the number, so "082 555 1234" is sent as "0825551234". A verified number is saved as
 * "UserName", the key ChangePasswordPage later puts in its profile address, and SignUp is pushed.
 * Nothing on the client requires a send before a verify.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    /// <summary>
    /// Checks the resident's cell number with a one-time PIN before SignUp.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OTP : ContentPage
    {
        public OTP()
        {
            InitializeComponent();
        }

        async void SendPinClicked(object sender, EventArgs args)
        {
            if (string.IsNullOrWhiteSpace(EnteredMobile.Text))
            {
                await DisplayAlert("Alert", "OOPS! Please enter your cell number, cell number field cannot be blank.", "OK");
                return;
            }
            try
            {
                // The spinner is stopped on every path after this point, before any alert and
                // again in the catch, so it never keeps running behind a dialog.
                defaultActivityIndicator.IsRunning = true;
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
                // GetStringAsync throws on a non-success status, so an HTTP error reaches the
                // catch rather than the result check.
                string result = await client.GetStringAsync("https://portal.example/api2/access/otp/" + EnteredMobile.Text.Replace(" ", string.Empty));
                ReceivedData json = JsonConvert.DeserializeObject<ReceivedData>(result);
                defaultActivityIndicator.IsRunning = false;
                if (json.result)
                {
                    // The alert repeats the number as typed, spaces included.
                    await DisplayAlert("One-Time PIN", "A one-time PIN has been sent to " + EnteredMobile.Text + ".", "OK");
                }
                else
                {
                    await DisplayAlert("Alert", "Server Message: " + json.error, "OK");
                }
            }
            catch (Exception Ex)
            {
                defaultActivityIndicator.IsRunning = false;
                await DisplayAlert("Exception", Ex.Message, "okay");
            }
        }

        async void VerifyClicked(object sender, EventArgs args)
        {
            if (string.IsNullOrWhiteSpace(EnteredMobile.Text))
            {
                await DisplayAlert("Alert", "OOPS! Please enter your cell number, cell number field cannot be blank.", "OK");
                return;
            }
            if (string.IsNullOrWhiteSpace(EnteredPin.Text))
            {
                await DisplayAlert("Alert", "OOPS! Please enter your one-time PIN, one-time PIN field cannot be blank.", "OK");
                return;
            }
            try
            {
                defaultActivityIndicator.IsRunning = true;
                string number = EnteredMobile.Text.Replace(" ", string.Empty);
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
                // The PIN goes into the path exactly as typed, without trimming.
                string result = await client.GetStringAsync("https://portal.example/api2/access/otp/" + number + "/" + EnteredPin.Text);
                ReceivedData json = JsonConvert.DeserializeObject<ReceivedData>(result);
                defaultActivityIndicator.IsRunning = false;
                if (json.result)
                {
                    // The stored name is the number without spaces, matching what was sent to the
                    // server.
                    Preferences.Set("UserName", number);
                    await Navigation.PushAsync(new SignUp());
                }
                else
                {
                    // Any false result gets this message; unlike SendPinClicked, the server's
                    // error text is not shown.
                    await DisplayAlert("Alert", "OOPS! The one-time PIN " + EnteredPin.Text + " is incorrect.", "OK");
                }
            }
            catch (Exception Ex)
            {
                defaultActivityIndicator.IsRunning = false;
                await DisplayAlert("Exception", Ex.Message, "okay");
            }
        }

        public class ReceivedData
        {
            public bool result { get; set; }
            public string message { get; set; }
            public string error { get; set; }
        }
    }
}
