/*
 * Builds the info page's list of buttons from server metadata for the saved estate list. The
 * constructor starts GetInfoContent. It reads the JSON list stored under "EstateList" and fetches
 * metadata for selected entries by id. For each infoContent item it adds a styled CustomButton to
 * InfoStackLayout. Each button's StyleId carries the item's dataUrl, which the LoadPDF and LoadURL
 * click handlers read back. PDF items and the manual share the "NewsletterURL" preference with the
 * MainPage route, while URL items open outside the app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Device = Xamarin.Forms.Device;

namespace IxviNor.Views
{
    public partial class Info : ContentPage
    {
        /// <summary>
        /// Background and text colours applied to every button generated in GetInfoContent.
        /// </summary>
        private Color bckRoundcolor = Color.White;
        private Color textcolor = Color.Black;

        public Info()
        {
            InitializeComponent();
            // GetInfoContent is async void and not awaited, so the page appears before the buttons
            // do. Any error is handled inside it rather than here.
            GetInfoContent();
        }

        protected override void OnAppearing()
        {
            // Runs on every appearance, so the iOS safe-area inset is applied whenever the page
            // comes back into view.
            On<iOS>().SetUseSafeArea(true);
        }

        #region Toolbar Navigation
        private async void Home_Clicked(object sender, EventArgs e)
        {
            // The "///" prefix makes this an absolute Shell route, replacing the navigation stack
            // with HomePage.
            await Shell.Current.GoToAsync("///HomePage");
        }
        private async void AppManual(object sender, EventArgs e)
        {
            // Uses the same preference key and route as LoadPDF, so MainPage shows whatever
            // document URL was stored last.
            Preferences.Set("NewsletterURL", "https://drive.google.com/uc?id=MANUAL_FILE_ID&export=download");
            await Shell.Current.GoToAsync("MainPage");
        }
        #endregion

        #region Read datas from database
        private async void GetInfoContent()
        {
            try
            {
                // The spinner stays on until the whole loop finishes or an exception reaches the
                // catch block.
                loading.IsRunning = true;
                using HttpClient client = new HttpClient();
                // This header goes with every metadata request made through this client.
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // The stored value must be a JSON array matching MyArray.
                string EstateListJson = Preferences.Get("EstateList", "SelectEstate");
                List<MyArray> EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(EstateListJson);

                // An entry is fetched only when its name differs from the next entry's name, or
                // when it is the last entry. So a run of adjacent entries with the same name
                // yields one request, for the last of the run. Example: names A, A, B skip i=0,
                // fetch i=1 and fetch i=2. Non-adjacent duplicates are each fetched.
                for (int i= 0; i < EstateListsInfo.Count; i++)
                {
                    // The last entry has no successor to compare with, so it is always fetched.
                    if (i == EstateListsInfo.Count - 1)
                    {
                        var contentInfo = await client.GetStringAsync("https://portal.example/api2/access/meta/" + EstateListsInfo[i].id);
                        // A plain substring test; responses without that text add no buttons and
                        // raise no error.
                        if (contentInfo.Contains("infoContent"))
                        {
                            var infoContentObject = JsonConvert.DeserializeObject<MetaDataStructer>(contentInfo);
                            for (int j = 0; j < infoContentObject.infoContent.Count; j++)
                            {
                                var contentBtn = new CustomButton
                                {
                                    Text = infoContentObject.infoContent[j].name,
                                    StyleId = infoContentObject.infoContent[j].dataUrl,
                                    ImageSource = infoContentObject.infoContent[j].imageUrl,
                                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                                    FontAttributes = FontAttributes.Bold,
                                    TextColor = textcolor,
                                    BackgroundColor = bckRoundcolor,
                                    CornerRadius = 20
                                };

                                // An item whose type is neither "PDF" nor "URL" still gets a
                                // button, but clicking it does nothing.
                                if (infoContentObject.infoContent[j].type.Equals("PDF"))
                                {
                                    contentBtn.Clicked += LoadPDF;
                                }
                                else if (infoContentObject.infoContent[j].type.Equals("URL"))
                                {
                                    contentBtn.Clicked += LoadURL;
                                }

                                // Only the last button of the last entry's list gets a 20-unit
                                // bottom margin. Buttons from earlier entries all use zero, set in
                                // the initializer below.
                                if (j == infoContentObject.infoContent.Count - 1)
                                {
                                    contentBtn.Margin = new Thickness(20, 0, 20, 20);
                                }
                                else
                                {
                                    contentBtn.Margin = new Thickness(20, 0, 20, 0);
                                }

                                InfoStackLayout.Children.Add(contentBtn);
                            }

                        }
                    }
                    else
                    {
                        // Indexing i+1 is in range here because this branch runs only when i is
                        // below Count-1.
                        if (!EstateListsInfo[i].name.Equals(EstateListsInfo[i+1].name))
                        {
                            var contentInfo = await client.GetStringAsync("https://portal.example/api2/access/meta/" + EstateListsInfo[i].id);
                            if (contentInfo.Contains("infoContent"))
                            {
                                var infoContentObject = JsonConvert.DeserializeObject<MetaDataStructer>(contentInfo);
                                for (int j = 0; j < infoContentObject.infoContent.Count; j++)
                                {
                                    var contentBtn = new CustomButton
                                    {
                                        Text = infoContentObject.infoContent[j].name,
                                        StyleId = infoContentObject.infoContent[j].dataUrl,
                                        ImageSource = infoContentObject.infoContent[j].imageUrl,
                                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                                        FontAttributes = FontAttributes.Bold,
                                        TextColor = textcolor,
                                        BackgroundColor = bckRoundcolor,
                                        CornerRadius = 20,
                                        Margin = new Thickness(20, 0, 20, 0)
                                    };

                                    if (infoContentObject.infoContent[j].type.Equals("PDF"))
                                    {
                                        contentBtn.Clicked += LoadPDF;
                                    }
                                    else if (infoContentObject.infoContent[j].type.Equals("URL"))
                                    {
                                        contentBtn.Clicked += LoadURL;
                                    }

                                    InfoStackLayout.Children.Add(contentBtn);
                                }

                            }
                        }
                    }
                }
                loading.IsRunning = false;
            }
            catch (Exception Ex)
            {
                // Buttons already added before the failure stay on the page.
                loading.IsRunning = false;
                if (Ex.Message.Contains("Unable to resolve host"))
                {
                    using Ping ping = new Ping();
                    PingReply reply = await ping.SendPingAsync("8.8.8.8", 2000);
                    if (reply.Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else 
                    {
                        // Both buttons just dismiss the alert; the returned choice is not used.
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }
                // Exceptions matching neither message only stop the spinner, with no alert.
                if (Ex.Message.Contains("Internal Server Error"))
                {
                    await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                }
            }
        }
        private async void LoadPDF(object sender, EventArgs e)
        {
            // StyleId holds the item's dataUrl, assigned when the button was built.
            string url = (sender as Xamarin.Forms.Button).StyleId;
			Preferences.Set("NewsletterURL", url);
            await Shell.Current.GoToAsync("MainPage");
        }
        private async void LoadURL(object sender, EventArgs e)
        {
            string url = (sender as Xamarin.Forms.Button).StyleId;
            // Hands the address to the platform, which opens it outside the app.
            Device.OpenUri(new Uri(url));
            
        }
        #endregion
		
		/// <summary>
		/// JSON shapes below are filled by Newtonsoft, matching property names to the JSON keys.
		/// </summary>
		public class minimumAppVersions
        {
            public string iOS { get; set; }
            public string Android { get; set; }
        }

        public class GetInfoContacts
        {
            public string name { get; set; }
            public string imageUrl { get; set; }
            public string type { get; set; }
            public string dataUrl { get; set; }
        }

        /// <summary>
        /// One entry of the stored estate list; GetInfoContent reads only id and name.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            public string keyword { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public minimumAppVersions MinimumAppVersions { get; set; }
        }

        /// <summary>
        /// Shape of the meta response; only infoContent is read on this page.
        /// </summary>
        public class MetaDataStructer
        {
            public List<GetInfoContacts> infoContent { get; set; }
            public string error { get; set; }
        }
    }
}
