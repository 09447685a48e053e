using System;
using System.Net.Http;
using Rg.Plugins.Popup.Services;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourtesyNotficationsSettings : Rg.Plugins.Popup.Pages.PopupPage
    {
        
        public CourtesyNotficationsSettings()
        {
            InitializeComponent();

            // On iOS, keeps popup content clear of the notch and status bar.
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        }

        async void Home_Clicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }

        async private void Refresh(object sender, EventArgs e)
        {
            // Only subscribers registered for "Reload" with this page type as sender receive this.
            // It is sent before the popup closes.
            MessagingCenter.Send<CourtesyNotficationsSettings>(this, "Reload");

            await PopupNavigation.Instance.PopAsync();
        }

        async private void DeleteAllNotfications(object sender, EventArgs e)
        {
            // Any exception, including a network failure, is shown as a failed delete.
            try
            {
                // Only the accept button returns true. Cancel does nothing.
                if (await DisplayAlert("WARNING", "You are about to delete all your notifications! Are you sure you want to delete all your notifications? This cannot be undone.", "DELETE ALL NOTIFICATIONS?", "CANCEL"))
                {
                    // If no "UserName" preference is stored, this default text is what gets
                    // appended to the delete URL.
                    string UserName = Xamarin.Essentials.Preferences.Get("UserName", "No Password Saved for this account");

                    HttpClient client = new HttpClient();
                    loading.IsRunning = true;
                    client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");//validates who is making the request
                    var Response = await client.DeleteAsync("https://notifications.example/api2/access/notifications/" + UserName);//validates username in the URL

                    string Results = await Response.Content.ReadAsStringAsync();

                    // Success is judged only by the body containing "true". The status code is not
                    // checked; any other reply stops the spinner and says the delete failed.
                    if (Results.Contains("true"))
                    {
                        await DisplayAlert("Notifications", "All notifications deleted.", "Okay");
                        await Shell.Current.GoToAsync("CourtesyNotfications"); //it reloads them with animation, to appear like a refresh for the UI
                        await PopupNavigation.Instance.PopAsync();//close this modal and refresh the notifications on the notifications page
                    }
                    else
                    {
                        loading.IsRunning = false;
                        await DisplayAlert("Notifications", "The notifications could not be deleted, please try again.", "Okay");
                    }
                }
            }
            catch (Exception)
            {
                loading.IsRunning = false;
                await DisplayAlert("Notifications", "The notifications could not be deleted, please try again.", "Okay");
            }
        }
    }
}
