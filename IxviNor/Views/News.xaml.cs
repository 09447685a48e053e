/*
 * Gathers the newsletters of every estate saved under "EstateList" and shows them newest first.
 * Each time the page appears it clears the "NewNewsLetter" flag and fetches again. GetNewsletters
 * records the newest date under "LastCheckedDate". Newsletter_Selected stores the tapped row's PDF
 * link under "NewsletterURL" and routes to MainPage; PdfViewerViewModel downloads from that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using IxviNor.Models;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    /// <summary>
    /// Lists the newsletters of the user's estates, newest first.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class News : ContentPage
    {
        public News()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            Preferences.Set("NewNewsLetter", false);
            GetNewsletters();
        }

        async void Home_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }

        async void Newsletter_Selected(object sender, SelectionChangedEventArgs e)
        {
            PostDetail post = e.CurrentSelection.FirstOrDefault() as PostDetail;
            // Clearing the selection lets the same row be tapped again. The handler then runs once
            // more with no selection, which the null check below ignores.
            NewsList.SelectedItem = null;
            if (post != null && !string.IsNullOrEmpty(post.PDFUrl))
            {
                Preferences.Set("NewsletterURL", post.PDFUrl);
                await Shell.Current.GoToAsync("MainPage");
            }
        }

        async void GetNewsletters()
        {
            try
            {
                loading.IsRunning = true;
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_X_API_KEY");
                // With nothing saved, the default "[]" gives no estates, so no request is made and
                // the list is emptied.
                List<LoginPage.MyArray> EstateListsInfo = JsonConvert.DeserializeObject<List<LoginPage.MyArray>>(Preferences.Get("EstateList", "[]"));
                List<LoginPage.NewslettersData> newsletters = new List<LoginPage.NewslettersData>();
                for (int i = 0; i < EstateListsInfo.Count; i++)
                {
                    // As in Info, only the last of a run of estates with the same name is fetched.
                    if (i == EstateListsInfo.Count - 1 || !EstateListsInfo[i].name.Equals(EstateListsInfo[i + 1].name))
                    {
                        string response = await client.GetStringAsync("https://portal.example/api2/access/newsletters/" + EstateListsInfo[i].id);
                        newsletters.AddRange(JsonConvert.DeserializeObject<List<LoginPage.NewslettersData>>(response));
                    }
                }
                // Dates are parsed with the current culture. A date that fails to parse throws,
                // and the catch leaves the previous list in place.
                List<LoginPage.NewslettersData> newest = newsletters.OrderByDescending(n => DateTime.Parse(n.date)).ToList();
                if (newest.Count > 0)
                {
                    Preferences.Set("LastCheckedDate", DateTime.Parse(newest[0].date));
                }
                NewsList.ItemsSource = newest.Select(n => new PostDetail { Date = n.date, Title = n.title, PDFUrl = n.PDF }).ToList();
                loading.IsRunning = false;
            }
            catch (Exception Ex)
            {
                loading.IsRunning = false;
                await DisplayAlert("Exception", Ex.Message, "okay");
            }
        }
    }
}
