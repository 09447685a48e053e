/*
 * Shows the user's unread notifications as a vertical list of swipeable cards, each with a
 * checkbox, fetched from the notifications service and cached in Preferences. When the page
 * appears, or when the settings popup sends "Reload", selection state is reset and
 * GetCurtesyNotfications runs. It downloads when FirstRun is 1 and otherwise rebuilds from the
 * cached JSON. Ticking checkboxes fills two parallel ArrayLists that Delete_Selected walks to mark
 * each chosen notification read. Swiping a card and tapping Delete marks only that notification
 * read, updates the cache and removes only that card.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using IxviNor.ViewModels;
using OneSignalSDK.Xamarin;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using System.Net.NetworkInformation;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using System.Reflection;
using SwipeView = Xamarin.Forms.SwipeView;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourtesyNotfications : ContentPage
    {
        /// <summary>
        /// Number of ticked checkboxes. It decides whether the Delete button and label are shown,
        /// and they are hidden again when it falls back to 0.
        /// </summary>
        int CheckBoxCount;
        /// <summary>
        /// Notifications from the last download or cache read. Card controls store indexes into
        /// this list, so entries must keep their positions while cards are on screen.
        /// </summary>
        List<MyArray> ListNotfciations = new List<MyArray>();
        /// <summary>
        /// Opening the page clears the new-notification flag and records the current time as the
        /// last check.
        /// </summary>
        public CourtesyNotfications()
        {
            InitializeComponent();
            Preferences.Set("NewNotfication", false);
            Preferences.Set("LastCheckedDateNotif", DateTime.Now);
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            // The settings popup sends "Reload". The handler repeats the reset done in
            // OnAppearing, so the list is downloaded again with nothing selected.
            MessagingCenter.Subscribe<CourtesyNotficationsSettings>(this, "Reload", (sender) =>
            {
                DeleteButton.IsVisible = false;
                DeleteLabel.IsVisible = false;
                CheckBoxCount = 0;
                // Makes the next build fetch from the server rather than the cache.
                FirstRun = 1;
                arrayList.Clear();
                arrayListCount.Clear();
                MainLayout.Children.Clear();
                GetCurtesyNotfications();
            });
            // The background colour follows the DarkMode preference, which counts as false when
            // unset.
            if (Preferences.Get("DarkMode", false) == true)
            {
                DarkModeChange();
            }
            else
            {
                LightModeChange();
            }
        }

        /// <summary>
        /// 1 means the next GetCurtesyNotfications downloads. After a successful download it
        /// becomes 0, and later builds read the cached JSON instead.
        /// </summary>
        int FirstRun = 1;
        /// <summary>
        /// Notification ids of the ticked checkboxes, in tick order. The entry at the same position
        /// in arrayListCount holds that notification's list index.
        /// </summary>
        System.Collections.ArrayList arrayList = new System.Collections.ArrayList();
        /// <summary>
        /// Indexes into ListNotfciations, stored as strings and kept in step with arrayList.
        /// </summary>
        System.Collections.ArrayList arrayListCount = new System.Collections.ArrayList();

        /// <summary>
        /// Every appearance starts clean: selection cleared, cards removed and a fresh download
        /// requested.
        /// </summary>
        protected async override void OnAppearing()
        {
            FirstRun = 1;
            DeleteButton.IsVisible = false;
            DeleteLabel.IsVisible = false;
            CheckBoxCount = 0;
            arrayList.Clear();
            arrayListCount.Clear();
            // Needed here because the download path of GetCurtesyNotfications adds cards without
            // clearing the layout first.
            MainLayout.Children.Clear();
            GetCurtesyNotfications();


            if (Preferences.Get("DarkMode", false) == true)
            {
                DarkModeChange();
            }
            else
            {
                LightModeChange();
            }
        }

        /// <summary>
        /// Opens the settings popup. FirstRun is set to 1 once the push finishes, so the next build
        /// downloads again.
        /// </summary>
        async void Refresh_Clicked(object sender, EventArgs e)
        {
            var page = new CourtesyNotficationsSettings();
            await PopupNavigation.Instance.PushAsync(page, true);
            FirstRun = 1;
        }

        void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
        }

        void LightModeChange()
        {
            main.BackgroundColor = Color.FromHex("#ebeef3");
        }

        /// <summary>
        /// The leading slashes make this an absolute Shell route, so HomePage replaces the current
        /// navigation stack.
        /// </summary>
        async void Home_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }
        /// <summary>
        /// Marks every ticked notification read with one PUT per selection, in the order they were
        /// ticked. Each request body is the serialized notification found through arrayListCount,
        /// and the URL ends with the id taken from arrayList.
        /// </summary>
        async void Delete_Selected(object sender, EventArgs e)
        {
            DeleteButton.IsVisible = false;
            DeleteLabel.IsVisible = false;

            // The count goes to 0 but arrayList keeps its ids. The rebuild at the end skips ids
            // found in arrayList, so the notifications just sent get no card.
            CheckBoxCount = 0;
            HttpClient client = new HttpClient();
            loading.IsRunning = true;
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
            try
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    // A ClassId string such as "3" comes back as index 3 into ListNotfciations.
                    int notficationcount = int.Parse(arrayListCount[i].ToString());

                    var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(ListNotfciations[notficationcount]), System.Text.Encoding.UTF8, "application/json");
                    var uri = new Uri("https://api.notifications.example/api2/access/notification/markasread/" + arrayList[i]);
                    // The response is not inspected; only a thrown exception stops the loop.
                    await client.PutAsync(uri, content);
                }
            }
            catch (Exception)
            {
                // Any failure, even after some requests have gone through, hides the spinner,
                // shows the poor-connection alert and returns without rebuilding the list.
                loading.IsRunning = false;
                await DisplayAlert("Poor Network Connection", "The server did not respond, this is often due to poor or no network connection.", "OK");
                return;
            }
            // Rebuilds the cards. FirstRun is normally 0 by now, so this reads the cached JSON and
            // clears the layout itself.
            GetCurtesyNotfications();
        }

        /// <summary>
        /// Keeps CheckBoxCount, arrayList and arrayListCount in step with each checkbox. StyleId
        /// holds the notification id and ClassId its list index, both set when the card is built.
        /// </summary>
        async void OnCheckBoxChecked(object sender, EventArgs e)
        {
            var checkBox = sender as CheckBox;
            bool isChecked = checkBox.IsChecked;
            string controlId = checkBox.StyleId;
            string nextnumber = checkBox.ClassId;
            if (isChecked)
            {
                CheckBoxCount++;
                DeleteButton.IsVisible = true;
                DeleteLabel.IsVisible = true;
                arrayList.Add(controlId);
                arrayListCount.Add(nextnumber);
            }
            else
            {
                CheckBoxCount--;
                // ArrayList.Remove drops the first equal string. Every card has its own id and
                // index, so this removes exactly the pair added when this box was ticked.
                arrayList.Remove(controlId);
                arrayListCount.Remove(nextnumber);
                if (CheckBoxCount == 0)
                {
                    DeleteButton.IsVisible = false;
                    DeleteLabel.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Marks one notification read from its swipe item. StyleId is the card's index in
        /// ListNotfciations; for example, "5" selects ListNotfciations[5] for both the id in the
        /// URL and the request body.
        /// </summary>
        async void OnDeleteSwipeItemInvoked(System.Object sender, System.EventArgs e)
        {
            var swipeitem = sender as SwipeItem;
            string Id = swipeitem.StyleId;
            int FrameId = int.Parse(Id);
            string NotificationId = ListNotfciations[FrameId].id;
            // The row is removed as itself, whatever rows were removed before it.
            View Row = MainLayout.Children.OfType<SwipeView>().First(v => v.RightItems.Contains(swipeitem));

            try
            {
                HttpClient client = new HttpClient();
                loading.IsRunning = true;
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");

                var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(ListNotfciations[FrameId]), System.Text.Encoding.UTF8, "application/json");
                var uri = new Uri("https://api.notifications.example/api2/access/notification/markasread/" + NotificationId);
                var result = await client.PutAsync(uri, content);
                var resultJson = await result.Content.ReadAsStringAsync();

                // Success is recognised only by this substring in the reply. Any other reply
                // leaves the card and the list unchanged and returns without a message.
                if (resultJson.Contains("\"result\":true"))
                {
                    // The cached list is what a rebuild reads, so it learns of the read mark too.
                    ListNotfciations[FrameId].read = "1";
                    Preferences.Set("Notfications", Newtonsoft.Json.JsonConvert.SerializeObject(ListNotfciations));
                    // Other cards keep working after this removal, because their stored indexes
                    // point into ListNotfciations, not into MainLayout.
                    MainLayout.Children.Remove(Row);
                    loading.IsRunning = false;
                }
                else
                {
                    loading.IsRunning = false;
                    return;
                }
            }
            catch (Exception err)
            {
                loading.IsRunning = false;

                // Only a failure to resolve the host gets a message; other errors just stop the
                // spinner. A ping with a 2000 ms timeout then chooses between the no-network and
                // poor-network alerts.
                if (err.Message.Contains("Unable to resolve host"))
                {
                    var ping = new Ping();
                    // Ping.Send is synchronous, so the page waits up to two seconds for this
                    // check.
                    if (ping.Send("8.8.8.8", 2000).Status != IPStatus.Success)
                    {
                        await DisplayAlert("No Network Connection", "The device does not have a network connection.", "OK");
                        return;
                    }
                    else
                    {
                        await DisplayAlert("Poor Network Connection", "The server did not respond, this is often due to poor or no network connection.", "OK");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one card per unread notification. It either downloads the list for the saved
        /// UserName (FirstRun 1) or reads the cached JSON (FirstRun 0). When DarkMode is set, text
        /// turns grey and cards turn dark grey.
        /// </summary>
        async void GetCurtesyNotfications()
        {
            try
            {
                var TextColour = Color.Black;
                var BRColour = Color.White;
                if (Preferences.Get("DarkMode", false) == true)
                {
                    TextColour = Color.Gray;
                    BRColour = Color.FromHex("#333333");
                }
                if (FirstRun == 0)
                {
                    string NotificationsJson = Preferences.Get("Notfications", "{}");
                    ListNotfciations = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MyArray>>(NotificationsJson);
                    MainLayout.Children.Clear();
                }
                else
                {
                    // The UserName preference is appended to the URL. When none is saved, the
                    // default string is appended as it stands.
                    string Username = Preferences.Get("UserName", "No Password Saved for this account");
                    HttpClient client = new HttpClient();
                    loading.IsRunning = true;
                    client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                    string url = "https://api.notifications.example/api2/access/notifications/" + Username;
                    var NotificationsJson = await client.GetStringAsync(url);
                    ListNotfciations = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MyArray>>(NotificationsJson);
                    // The raw reply is cached so that later rebuilds and the swipe delete work
                    // from the same data.
                    Preferences.Set("Notfications", NotificationsJson);
                    FirstRun = 0;
                }
                int listcount = 0;
                int nextcount = 0;
                // Negative top margins pull the time label and the checkbox up onto the date line.
                // iOS uses its own offsets.
                var smallfonts = new Thickness(0, -30, 30, 0);
                var controlfonts = new Thickness(0, -33, 0, 0);
                if (Device.RuntimePlatform == "iOS")
                {
                    smallfonts = new Thickness(0, -26, 70, 0);
                    controlfonts = new Thickness(0, -38, 0, 0);
                }
                // At most 254 entries are scanned. With 300 notifications, indexes 0 to 253 are
                // considered and the rest get no card.
                if (ListNotfciations.Count > 254)
                {
                    listcount = 254;
                }
                else
                {
                    listcount = ListNotfciations.Count;
                }
                
                for (int i = 0; i < listcount; i++)
                {
                    // Only entries with read "0" that are not currently selected get a card. The
                    // swipe item's StyleId is the list index i, which OnDeleteSwipeItemInvoked
                    // reads; its ClassId is the number of cards built so far.
                    if (ListNotfciations[i].read.Equals("0") && !arrayList.Contains(ListNotfciations[i].id))
                    {
                        //So the first bit of code creates a swip view and sets the content as a stacklayout with some settings for the stacklayout
                        SwipeItem DeleteSwipeItem = new SwipeItem
                        {
                            Text = "Delete",
                            IconImageSource = ImageSource.FromResource("IxviNor.Images.delete.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly),
                            StyleId = i.ToString(),
                            ClassId = nextcount.ToString(),
                            BackgroundColor = Color.DarkRed,
                        };

                        StackLayout BackG = new StackLayout
                        {
                            BackgroundColor = Color.Transparent,
                            Margin = new Thickness(10, 0, 10, 0),
                        };

                        CheckBox Text1 = new CheckBox
                        {
                            Margin = controlfonts,
                            HorizontalOptions = LayoutOptions.End,
                        };
                        Text1.StyleId = ListNotfciations[i].id;
                        // The id and index stored here are what OnCheckBoxChecked collects and
                        // Delete_Selected later reads back.
                        Text1.ClassId = i.ToString();
                        // nextcount counts only cards actually built, so it falls behind i
                        // whenever entries are skipped.
                        nextcount++;

                        //Next we create the frame the label for the date and time the check box the spaceing and the message label
                        Frame Text2 = new Frame
                        {
                            BorderColor = Color.Gray,
                            CornerRadius = 5,
                            Padding = 8,
                            BackgroundColor = BRColour,
                            Margin = new Thickness(-5, 0, -5, 0),
                            Content = new StackLayout
                            {
                                Children =
                                        {
                                            new Label() { Text = ListNotfciations[i].datetimestamp.ToString("yyyy MMM dd dddd"), FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), TextColor = TextColour, FontAttributes = FontAttributes.Bold},
                                            new Label() { Text = ListNotfciations[i].datetimestamp.ToString("HH:mmtt"), FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), TextColor = TextColour, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.End, Margin = smallfonts},
                                            Text1,
                                            new BoxView
                                            {
                                                Color = Color.Gray,
                                                HeightRequest = 2,
                                                HorizontalOptions = LayoutOptions.Fill,
                                            },
                                            new LinksLabel { Text = ListNotfciations[i].message, TextColor = TextColour },
                                        },
                                },
                        };

                        //add a check box change event and finish the frame with all its contents
                        Text1.CheckedChanged += new EventHandler<CheckedChangedEventArgs>(OnCheckBoxChecked);
                        // Every card is a new set of controls, so each handler is attached once
                        // per control.
                        DeleteSwipeItem.Invoked += new EventHandler<EventArgs>(OnDeleteSwipeItemInvoked);
                        BackG.Children.Add(Text2);
                        SwipeItems RightItems = new SwipeItems();
                        RightItems.Add(DeleteSwipeItem);
                        RightItems.Mode = SwipeMode.Reveal;
                        var swipeView = new SwipeView
                        {
                            RightItems = RightItems,
                            Content = BackG
                        };

                        //Now we load the whole swip view into the main stack layout and continue the loop

                        MainLayout.Children.Add(swipeView);
                        // A single card is enough to hide the empty-list image.
                        NoDataImage.IsVisible = false;
                    }
                }
                loading.IsRunning = false;
            }
            //If there was an error with connecting to the servers it will show two different messages depending on what the issue is
            catch (Exception ex)
            {
                loading.IsRunning = false;
                // Same handling as the swipe delete: only host-resolution failures show an alert,
                // with the ping deciding which one.
                if (ex.Message.Contains("Unable to resolve host"))
                {
                    var ping = new Ping();
                    if (ping.Send("8.8.8.8", 2000).Status != IPStatus.Success)
                    {
                        await DisplayAlert("No Network Connection", "The device does not have a network connection.", "OK");
                        return;
                    }
                    else
                    {
                        await DisplayAlert("Poor Network Connection", "The server did not respond, this is often due to poor or no network connection.", "OK");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Shape of one notification in the service's JSON, read and written with Newtonsoft.Json.
        /// read holds "0" for unread and becomes "1" once the swipe delete succeeds.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            /// <summary>
            /// Shown on each card twice: as a date with "yyyy MMM dd dddd" and as a time with
            /// "HH:mmtt", a 24-hour clock followed by the AM/PM designator.
            /// </summary>
            public DateTime datetimestamp { get; set; }
            public string from { get; set; }
            public string message { get; set; }
            public string read { get; set; }
            public string formatteddate { get; set; }
        }
    }
}
