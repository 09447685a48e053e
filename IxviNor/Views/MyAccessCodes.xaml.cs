/*
 * Shows the user's gate access codes as a list of cards, one per code, and lets each code be
 * revoked or shared. Each time the page appears it clears the list. GetAccessCodes then reads the
 * estate list saved in Preferences, requests the codes for each estate and builds each card
 * through CreateBanner. Each card's buttons carry a running number as StyleId, and the same number
 * keys the estate id, code and share text that GetAccessCodes stores in Preferences; the revoke
 * and share handlers read those keys back. A successful revoke reloads the whole list, and the
 * background color follows the stored DarkMode flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Share;
using Plugin.Share.Abstractions;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views {
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyAccessCodes : ContentPage {
        /// <summary>
        /// Sets up the page and applies the background for the stored theme; on iOS the content is
        /// kept inside the safe area.
        /// </summary>
        public MyAccessCodes()
        {
            InitializeComponent();
            if (Device.RuntimePlatform == "iOS") {
                this.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            }
            // The codes are loaded by OnAppearing, each time the page appears.
            BindingContext = this;

            // The default is false, so a device that never stored the flag gets the light
            // background.
            if (Preferences.Get("DarkMode", false))
            {
                DarkModeChange();
            }
            else
            {
                LightModeChange();
            }

        }
        /// <summary>
        /// Runs on every appearance, including returns from other pages. The list is rebuilt from
        /// the server, so both the background and the card colors pick up a theme changed
        /// elsewhere.
        /// </summary>
        protected async override void OnAppearing()
        {
            // Refresh_Clicked uses neither argument, so null is passed for both. GetAccessCodes is
            // async void and returns at its first awaited request, so the theme below is applied
            // before the cards arrive.
            Refresh_Clicked(null, null);

            if (Preferences.Get("DarkMode", false))
            {
                DarkModeChange();
            }
            else
            {
                LightModeChange();
            }

        }
        /// <summary>
        /// CreateBanner only appends, so the old cards must be cleared first; otherwise each
        /// refresh would list every code again.
        /// </summary>
        async void Refresh_Clicked(System.Object sender, System.EventArgs e)
        {
            MainLayout.Children.Clear();
            GetAccessCodes();
        }

        /// <summary>
        /// Only the page root named main changes here; CreateBanner picks the card colors when it
        /// builds each card.
        /// </summary>
        void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
        }

        void LightModeChange()
        {
            main.BackgroundColor = Color.FromHex("#ebeef3");
        }

        /// <summary>
        /// The button's StyleId is the number CreateBanner gave the card, and it selects the estate
        /// id and code saved by the latest GetAccessCodes run. If a key is absent, the literal text
        /// null is used instead.
        /// </summary>
        async void OnDynamicRevokeClicked(object sender, EventArgs e)
        {
            var dynamicButton = sender as Button;
            var estate = dynamicButton.StyleId;
            var estatekw = Preferences.Get("RevokeKW" + estate, "null");

            var RevCode = Preferences.Get("RevokeCode" + estate, "null");

            // Nothing is sent unless the user taps YES.
            var confirmed = await DisplayAlert("Permamently Delete Code?", "You are about to delete code: " + RevCode + ". This code will not work at the gate should it be deleted. Would you like to delete code: " + RevCode + "?", "YES", "NO");

            if (confirmed == true)
            {
                HttpClient RevokeClient = new HttpClient();
                // When no username is stored, the fallback sentence is sent as the username.
                string SavedUserName = Preferences.Get("UserName", "No Account Linked to this device, Please sign up using your cell phone number.");
                RevokeClient.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // Query values are URL-encoded; a request that fails is shown as its error.
                MyAccessCodesData RevokeData;
                try
                {
                    string RevokePost = await RevokeClient.GetStringAsync("https://gateaccess.example/api2/access/code-cancel?username=" + Uri.EscapeDataString(SavedUserName) + "&code=" + Uri.EscapeDataString(RevCode) + "&estate=" + Uri.EscapeDataString(estatekw));
                    RevokeData = JsonConvert.DeserializeObject<MyAccessCodesData>(RevokePost);
                }
                catch (Exception ex)
                {
                    // The new object's result defaults to false, so a failed request goes to the
                    // else branch and its message appears in the same alert as a server refusal.
                    RevokeData = new MyAccessCodesData { error = ex.Message };
                }
                // On success the list is rebuilt, which also renumbers the remaining cards and
                // rewrites their Preferences keys.
                if (RevokeData.result)
                {
                    MainLayout.Children.Clear();
                    GetAccessCodes();
                }
                else
                {
                    await DisplayAlert("Cannot Delete Code", RevokeData.error, "Okay");
                }
            }
        }
        /// <summary>
        /// Looks up the share text stored under the card's number and hands it to the platform
        /// share sheet with the title Access Code.
        /// </summary>
        async void OnDynamicShareClicked(object sender, EventArgs e)
        {
            var ShareBtn = sender as Button;
            var sharenumber = ShareBtn.StyleId;
            var ShareMessage = Preferences.Get("ShareMessage" + sharenumber, "null");

            CrossShare.Current.Share(new Plugin.Share.Abstractions.ShareMessage {
                Title = "Access Code",
                Text = ShareMessage
            }
);
        }

        /// <summary>
        /// The triple-slash route is absolute in Shell, so HomePage replaces the current navigation
        /// stack instead of being pushed onto it.
        /// </summary>
        async void Home_Clicked(System.Object sender, System.EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }

        /// <summary>
        /// Builds one card and appends it to MainLayout. The date is printed as yyyy/MM/dd, and the
        /// two counts arrive already as text.
        /// </summary>
        void CreateBanner(string code, string estate, DateTime date, string entriesLeft, string exitsLeft, int SID) {
            // Light mode shows black text on a white card; dark mode switches to gray text on a
            // dark gray card.
            var DmLabelColor = Color.Black;
            var DmBoxColor = Color.White;
            if (Preferences.Get("DarkMode", false))
            {
                DmLabelColor = Color.Gray;
                DmBoxColor = Color.FromHex("#333333");
            }
            BoxView Divider1 = new BoxView
            {
                Color = Color.Gray,
                HeightRequest = 2,
                HorizontalOptions = LayoutOptions.Fill
            };
            BoxView Divider2 = new BoxView
            {
                Color = Color.Gray,
                HeightRequest = 2,
                HorizontalOptions = LayoutOptions.Fill
            };

            Label CCodeLabel = new Label { Text = "Access Code: " + code, FontSize = 14, TextColor = DmLabelColor };
            Label CEstateLabel = new Label { Text = estate, FontSize = 14, HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = DmLabelColor };
            Label CDateLabel = new Label { Text = date.ToString("yyyy/MM/dd"), FontSize = 14, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.StartAndExpand, TextColor = DmLabelColor };
            Label CINamount = new Label { Text = entriesLeft + " Entries left", FontSize = 14, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, TextColor = Color.FromHex("#0077c0") };
            Label CExamount = new Label { Text = exitsLeft + " Exits left", FontSize = 14, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, TextColor = Color.FromHex("#b33434") };

            // Both buttons get SID as StyleId, so one number leads each handler to this card's
            // entries in Preferences.
            Button CDelBut = new Button { Text = "Revoke", BackgroundColor = Color.FromHex("#b33434"), StyleId = SID.ToString(), FontSize = 10 };
            CDelBut.Clicked += OnDynamicRevokeClicked;
            Button CShareBut = new Button { Text = "Share", StyleId = SID.ToString(), FontSize = 10 };
            CShareBut.Clicked += OnDynamicShareClicked;

            // Top row: the code on the left and the estate name pushed to the right.
            Grid AddCodeGrid = new Grid();
            AddCodeGrid.RowDefinitions.Add(new RowDefinition());
            AddCodeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            AddCodeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            AddCodeGrid.ColumnDefinitions.Add(new ColumnDefinition());
            AddCodeGrid.Children.Add(CCodeLabel, 0, 0);
            Grid.SetColumnSpan(CCodeLabel, 2);
            AddCodeGrid.Children.Add(CEstateLabel, 2, 0);
            Grid.SetColumnSpan(CEstateLabel, 2);
            AddCodeGrid.Children.Add(Divider1, 0, 0);
            Grid.SetColumnSpan(Divider1, 3);

            // Middle row, fixed at 31 units high: the date in the first column, then Share, then
            // Revoke.
            Grid CodeAndButton = new Grid();
            CodeAndButton.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(31) });
            CodeAndButton.ColumnDefinitions.Add(new ColumnDefinition());
            CodeAndButton.ColumnDefinitions.Add(new ColumnDefinition());
            CodeAndButton.ColumnDefinitions.Add(new ColumnDefinition());
            CodeAndButton.Children.Add(CDelBut, 2, 0);
            CodeAndButton.Children.Add(CShareBut, 1, 0);
            CodeAndButton.Children.Add(CDateLabel, 0, 0);

            // Bottom row: entries left in blue on the left, exits left in red on the right.
            Grid CountAndStatus = new Grid();
            CountAndStatus.RowDefinitions.Add(new RowDefinition());
            CountAndStatus.ColumnDefinitions.Add(new ColumnDefinition());
            CountAndStatus.ColumnDefinitions.Add(new ColumnDefinition());
            CountAndStatus.Children.Add(CINamount, 0, 0);
            CountAndStatus.Children.Add(CExamount, 1, 0);
            CodeAndButton.Children.Add(Divider1, 0, 0);
            Grid.SetColumnSpan(Divider1, 3);
            CountAndStatus.Children.Add(Divider2, 0, 0);
            Grid.SetColumnSpan(Divider2, 3);

            // The card stacks the three grids with the dividers between them. It is inset 5 units
            // from each side of the list and tinted for the current theme.
            Frame AddCodeFrame = new Frame
            {
                BorderColor = Color.Gray,
                CornerRadius = 5,
                Padding = 8,
                BackgroundColor = DmBoxColor,
                Margin = new Thickness(5, 0, 5, 0),
                Content = new StackLayout()
                {
                    Children =
                    {
                        AddCodeGrid,
                        Divider1,
                        CodeAndButton,
                        Divider2,
                        CountAndStatus
                    }
                }
            };

            MainLayout.Children.Add(AddCodeFrame);
            // The empty-list image is hidden as soon as one card is added.
            NoDataImage.IsVisible = false;
        }

        /// <summary>
        /// Loads every code for each estate in the saved list and draws a card for each. The
        /// loading spinner runs for the whole load and is stopped either after the loop or in the
        /// catch.
        /// </summary>
        public async void GetAccessCodes()
        {
            try
            {
                loading.IsRunning = true;
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // The saved estate list is a JSON array of estate entries; only id and name are
                // used below.
                string EstateLists = Preferences.Get("EstateList", "SelectEstate");
                string SavedUserName = Preferences.Get("UserName", "No Account Linked to this device, Please sign up using your cell phone number.");
                // A missing estate list leaves the default "SelectEstate", which is not JSON, so
                // deserializing throws and lands in the catch, which shows the exception.
                List<MyArray> EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(EstateLists);
                // Running card number, starting at 1 and continuing across estates, so each code
                // gets its own key suffix and StyleId. Keys left from an earlier, longer list stay
                // in Preferences, but no card carries their numbers.
                var datacount = 0;
                // An estate is queried only if it is the last entry or its name differs from the
                // next entry's name. A run of neighbouring entries with the same name is therefore
                // fetched once, for the last of them. For names A, A, B, requests go to the ids at
                // indexes 1 and 2, while equal names that are not adjacent are each queried.
                for (int i = 0; i < EstateListsInfo.Count; i++)
                {
                    if (i == EstateListsInfo.Count - 1)
                    {
                        // The username and estate id form the URL path. Requests run one estate
                        // after another, so the cards appear in list order.
                        string stringPost = await client.GetStringAsync("https://gateaccess.example/api2/access/codes/" + SavedUserName + "/" + EstateListsInfo[i].id);
                        var GetAccessCodesData = JsonConvert.DeserializeObject<MyAccessCodesData>(stringPost);
                        if (!GetAccessCodesData.data.Equals("[]"))
                        {
                            for (int j = 0; j < GetAccessCodesData.data.Count; j++)
                            {
                                datacount++;
                                // Saves what the click handlers need, keyed by the card number:
                                // RevokeKW holds the estate id, RevokeCode the code and
                                // ShareMessage the text to share.
                                Preferences.Set("RevokeKW" + datacount.ToString(), EstateListsInfo[i].id);
                                Preferences.Set("RevokeCode" + datacount.ToString(), GetAccessCodesData.data[j].authcode);
                                Preferences.Set("ShareMessage" + datacount.ToString(), GetAccessCodesData.data[j].message);
                                // Entries left are requested minus used entries, and exits left
                                // are entries minus exits. With 3 requested, 2 entries and 1 exit,
                                // the card shows 1 entry and 1 exit left.
                                var EntriesLeft = GetAccessCodesData.data[j].entriesrequested - GetAccessCodesData.data[j].entries;
                                var ExitsLeft = GetAccessCodesData.data[j].entries - GetAccessCodesData.data[j].exits;
                                // DateTime.Parse reads the text with the current culture. A value
                                // it cannot read throws into the catch, and no further codes are
                                // loaded.
                                DateTime CodeDate = DateTime.Parse(GetAccessCodesData.data[j].@for);
                                CreateBanner(GetAccessCodesData.data[j].authcode, EstateListsInfo[i].name, CodeDate, EntriesLeft.ToString(), ExitsLeft.ToString(), datacount);
                            }
                        }
                    }
                    else {
                        // Same steps as the last-entry branch, taken only when the next entry's
                        // name differs.
                        if (!EstateListsInfo[i].name.Equals(EstateListsInfo[i + 1].name))
                        {
                            string stringPost = await client.GetStringAsync("https://gateaccess.example/api2/access/codes/" + SavedUserName + "/" + EstateListsInfo[i].id);
                            var GetAccessCodesData = JsonConvert.DeserializeObject<MyAccessCodesData>(stringPost);
                            if (!GetAccessCodesData.data.Equals("[]"))
                            {
                                for (int j = 0; j < GetAccessCodesData.data.Count; j++)
                                {
                                    datacount++;
                                    Preferences.Set("RevokeKW" + datacount.ToString(), EstateListsInfo[i].id);
                                    Preferences.Set("RevokeCode" + datacount.ToString(), GetAccessCodesData.data[j].authcode);
                                    Preferences.Set("ShareMessage" + datacount.ToString(), GetAccessCodesData.data[j].message);
                                    var EntriesLeft = GetAccessCodesData.data[j].entriesrequested - GetAccessCodesData.data[j].entries;
                                    var ExitsLeft = GetAccessCodesData.data[j].entries - GetAccessCodesData.data[j].exits;
                                    DateTime CodeDate = DateTime.Parse(GetAccessCodesData.data[j].@for);
                                    CreateBanner(GetAccessCodesData.data[j].authcode, EstateListsInfo[i].name, CodeDate, EntriesLeft.ToString(), ExitsLeft.ToString(), datacount);
                                }
                            }
                        }
                    }
                }
                loading.IsRunning = false;
            }
            catch (Exception Ex)
            {
                loading.IsRunning = false;
                // Host-resolution failures and internal server errors have their own alerts; any
                // other exception is shown as it is.
                if (Ex.Message.Contains("Unable to resolve host"))
                {
                    // A ping to a public address with a two-second timeout tells two cases apart.
                    // A reply means the device is online, so the server is reported as down; no
                    // reply means the device has no connection.
                    Ping ping = new Ping();
                    PingReply reply = ping.Send("8.8.8.8", 2000);
                    if (reply.Status == IPStatus.Success)
                    {
                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else
                    {
                        // Two buttons are offered, but the returned choice is not read, so both
                        // simply close the alert.
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }
                else if (Ex.Message.Contains("Internal Server Error"))
                {
                    // A server error gets the same maintenance alert as an unreachable server on a
                    // connected device.
                    await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                }
                else
                {
                    await DisplayAlert("Exception", Ex.Message, "OK");
                }
            }
        }
        /// <summary>
        /// Response shape shared by the code list and the code-cancel call. After a cancel, result
        /// and error are read; after a list request, data is read.
        /// </summary>
        public class MyAccessCodesData
        {
            public bool result { get; set; }
            public string error { get; set; }
            public string message { get; set; }
            public List<full> data { get; set; }
        }

        /// <summary>
        /// One access code as the server returns it. The @ lets the property bind to a JSON field
        /// named for, whose text is parsed as the code's date. Only authcode, for, the three counts
        /// and message are read here.
        /// </summary>
        public class full
        {
            public string authcode { get; set; }
            public string standno { get; set; }
            public string @for { get; set; }
            public int entriesrequested { get; set; }
            public int entries { get; set; }
            public int exits { get; set; }
            public bool exitCode { get; set; }
            public bool revokable { get; set; }
            public string message { get; set; }
        }
        /// <summary>
        /// One estate from the stored EstateList JSON. Only id, used in request URLs and RevokeKW,
        /// and name, used for grouping and shown on the card, are read here.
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
        /// Per-platform version strings carried by each estate entry; this page does not read them.
        /// </summary>
        public class minimumAppVersions
        {
            public string iOS { get; set; }
            public string Android { get; set; }
        }
    } 
}
