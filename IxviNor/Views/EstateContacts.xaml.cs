/*
 * Builds a list of estate contact cards from a JSON estate list stored in app preferences,
 * fetching contact metadata for each estate from a web API. GetEstatesContacts runs from the
 * constructor without being awaited, so the page appears first and cards are appended to
 * MainLayout as each request finishes. Each card carries buttons whose StyleId holds the raw phone
 * number or email address, and the click handlers read it back to open the device dialer or email
 * composer. The colour fields are shared state: they are switched to dark values before any card
 * is built, so every card uses the same palette.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EstateContacts : ContentPage
    {
        /// <summary>
        /// Per-platform version strings nested in each saved estate entry; they are deserialized
        /// but not read anywhere on this page.
        /// </summary>
        public class minimumAppVersions
        {
            public string iOS { get; set; }
            public string Android { get; set; }
        }

        /// <summary>
        /// One contact from the metadata response. mobile, office and email each become both the
        /// visible button text and the button's StyleId, which the click handlers use as the dial
        /// number or recipient.
        /// </summary>
        public class EstateContactInfo
        {
            public string name { get; set; }
            public string surname { get; set; }
            public string position { get; set; }
            public string mobile { get; set; }
            public string office { get; set; }
            public string email { get; set; }
        }

        /// <summary>
        /// One entry of the saved "EstateList" JSON array. id is appended to the metadata URL, and
        /// name drives both the duplicate-skipping rule in the fetch loop and the footer label of
        /// each card.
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
        /// Shape of the metadata response body. Only estateContacts is used; error is deserialized
        /// but never checked.
        /// </summary>
        public class MetaDataStructer
        {
            public List<EstateContactInfo> estateContacts { get; set; }
            public string error { get; set; }
        }

        /// <summary>
        /// Light-theme defaults for card styling. GetEstatesContacts replaces them with dark values
        /// before building cards, and each Frame, Label and BoxView copies whichever values are
        /// current when it is created.
        /// </summary>
        Color backgroundcolor = Color.White, bordercolor = Color.Black,textcolor = Color.Black, boxcolor = Color.Gray;

        public EstateContacts()
        {
            InitializeComponent();

            // Keeps page content inside the iOS safe-area insets so it is not drawn under the
            // status bar or screen cutouts.
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            // A missing "DarkMode" preference counts as false, so the page stays light until the
            // setting has been saved as true.
            if (Preferences.Get("DarkMode", false))
            {
                DarkModeChange();
            }

            // async void and not awaited, so the constructor returns immediately; cards and the
            // spinner state change later on the UI thread after each await.
            GetEstatesContacts();
        }

        void FlyOutClicked(object sender, EventArgs e)
        {
           
        }

        void HomeClicked(object sender, EventArgs e)
        {
            
        }
        /// <summary>
        /// Only the page's root container changes here; card, border and text colours are chosen
        /// separately inside GetEstatesContacts.
        /// </summary>
        private void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
        }

        /// <summary>
        /// Every failure is caught and ignored, so a tap with a bad number or on a device without a
        /// dialer simply does nothing visible.
        /// </summary>
        public void PlacePhoneCall(string number)
        {
            try
            {
                PhoneDialer.Open(number);
            }
            catch (ArgumentNullException)
            {
                // Number was null or white space
            }
            catch (FeatureNotSupportedException)
            {
                // Phone Dialer is not supported on this device.
            }
            catch (Exception)
            {
                // Other error has occurred.
            }
        }

        private void OnDynamicBtnClicked(object sender, EventArgs e)
        {
            // Cell and landline buttons share this handler; the number comes from the StyleId
            // assigned when the button was built, not from the displayed text, which carries a
            // "CELL: " or "LANDLINE: " prefix.
            string phonenumber = (sender as Button).StyleId;
            PlacePhoneCall(phonenumber);
        }

        private async void OnDynamicBtnClickedEmail(object sender, EventArgs e)
        {
            var clickedbtn = sender as Button;
            string emailaddress = clickedbtn.StyleId;
            // The message always has exactly one recipient, the address stored on the tapped
            // button.
            List<string> recipients = new List<string>
            {
                emailaddress
            };

            try
            {
                var message = new EmailMessage
                {
                    To = recipients
                };
                // Opens the platform composer with only the To field filled; no subject or body is
                // set. Failures are swallowed like the dialer's.
                await Email.ComposeAsync(message);
            }
            catch (FeatureNotSupportedException)
            {
                // Email is not supported on this device
            }
            catch (Exception)
            {
                // Some other exception occurred
            }
        }

        async void GetEstatesContacts()
        {
            try
            {
                // The spinner runs for the whole sequence of requests and is turned off on both
                // the success path and the exception path.
                loading.IsRunning = true;

                // The dark palette is applied here rather than in the field initialisers so the
                // preference is read at load time, before the first card is created.
                if (Preferences.Get("DarkMode", false))
                {
                    backgroundcolor = Color.FromHex("#333333");
                    bordercolor = Color.Gray;
                    textcolor = Color.White;
                    boxcolor = Color.LightGray;
                }


                using HttpClient client = new HttpClient();
                // The header is attached to every request made through this client during the
                // loop.
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");

                // The preference is expected to hold a JSON array of estates. If it is absent, the
                // fallback text is not valid JSON, so deserialization throws and control drops to
                // the catch block, which stops the spinner and shows no alert.
                var EstateLists = Preferences.Get("EstateList", "SelectEstate");


                var EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(EstateLists);

                // An entry is fetched when it is the last one or when its name differs from the
                // next entry, so only the last entry of each run of equal consecutive names is
                // requested. Example: names [A, A, B] fetch indexes 1 and 2; [A, B, A] fetches all
                // three because the matching names are not adjacent.
                for (int i = 0; i < EstateListsInfo.Count; i++)
                {
                    // The last index is tested first because the else-if reads EstateListsInfo[i +
                    // 1], which would be out of range on the final entry.
                    if (i == EstateListsInfo.Count - 1)
                    {
                        // Requests are awaited one at a time, so cards appear in list order, one
                        // estate after another.
                        var responseAccess = await client.GetStringAsync("https://api.community-hub.example/api2/access/meta/" + EstateListsInfo[i].id);
                        // An exact "{}" body means the estate has no metadata, and no card is
                        // produced. Only that literal text is matched, so an empty object with
                        // spacing would still go on to be deserialized.
                        if (!responseAccess.Equals("{}"))
                        {
                            var MetaData = JsonConvert.DeserializeObject<MetaDataStructer>(responseAccess);
                            // One card is built per contact, so an estate with three contacts adds
                            // three cards, each footed with the same estate name.
                            for (int j = 0; j < MetaData.estateContacts.Count; j++)
                            {
                                // The raw mobile value is kept in StyleId for dialing, while Text
                                // shows it with a label prefix.
                                var mobilebtn = new Button
                                {
                                    StyleId = MetaData.estateContacts[j].mobile,
                                    FontSize = 15,
                                    Text = "CELL: " + MetaData.estateContacts[j].mobile
                                };
                                // A value exactly one character long hides its button; any other
                                // length, including zero, leaves it visible. The same rule is
                                // applied to the office and email buttons below.
                                if (MetaData.estateContacts[j].mobile.Length == 1)
                                {
                                    mobilebtn.IsVisible = false;
                                }
                                else
                                {
                                    mobilebtn.IsVisible = true;
                                }
                                mobilebtn.Clicked += OnDynamicBtnClicked;
                                var landlinebtn = new Button
                                {
                                    StyleId = MetaData.estateContacts[j].office,
                                    FontSize = 15,
                                    Text = "LANDLINE: " + MetaData.estateContacts[j].office
                                };
                                if (MetaData.estateContacts[j].office.Length == 1)
                                {
                                    landlinebtn.IsVisible = false;
                                }
                                else
                                {
                                    landlinebtn.IsVisible = true;
                                }
                                landlinebtn.Clicked += OnDynamicBtnClicked;
                                var emailbtn = new Button
                                {
                                    StyleId = MetaData.estateContacts[j].email,
                                    FontSize = 15,
                                    Text = "EMAIL: " + MetaData.estateContacts[j].email
                                };
                                if (MetaData.estateContacts[j].email.Length == 1)
                                {
                                    emailbtn.IsVisible = false;
                                }
                                else
                                {
                                    emailbtn.IsVisible = true;
                                }
                                emailbtn.Clicked += OnDynamicBtnClickedEmail;
                                // Card layout from top to bottom: contact header, divider, cell,
                                // landline and email buttons, divider, estate name footer.
                                var card = new Frame
                                {

                                    BorderColor = bordercolor,
                                    CornerRadius = 5,
                                    Padding = 8,
                                    BackgroundColor = backgroundcolor,
                                    Margin = new Thickness(5, 0, 5, 0),
                                    Content = new StackLayout
                                    {
                                        Children = {
                                                new Label
                                                {
                                                    // The header reads "position: name surname", for
                                                    // example "Manager: Jo Smith".
                                                    Text = MetaData.estateContacts[j].position + ": " + MetaData.estateContacts[j].name + " " + MetaData.estateContacts[j].surname,
                                                     FontSize = 15,
                                                     FontAttributes = FontAttributes.Bold,
                                                    HorizontalTextAlignment = TextAlignment.Center,
                                                     TextColor = textcolor
                                                },
                                                new BoxView { Color = boxcolor, HeightRequest = 2 , HorizontalOptions = LayoutOptions.Fill },

                                                mobilebtn,
                                                landlinebtn,
                                                emailbtn,

                                                new BoxView { Color = boxcolor, HeightRequest = 2 , HorizontalOptions = LayoutOptions.Fill},
                                                new Label
                                                {
                                                    Text = EstateListsInfo[i].name,
                                                    FontSize = 15,
                                                    FontAttributes = FontAttributes.Bold,
                                                    HorizontalTextAlignment = TextAlignment.Center,
                                                     TextColor = textcolor
                                                },

                                            }
                                    }
                                };
                                // Cards are appended in fetch order. The placeholder image is
                                // hidden as soon as the first card is added and stays visible if
                                // no estate returns contacts.
                                MainLayout.Children.Add(card);
                                NoDataImage.IsVisible = false;
                            }
                        }
                    }
                    else if (!EstateListsInfo[i].name.Equals(EstateListsInfo[i + 1].name))
                    {
                        // Same endpoint and "{}" check as the last-entry branch, keyed by this
                        // entry's id.
                        var responseAccess = await client.GetStringAsync("https://api.community-hub.example/api2/access/meta/" + EstateListsInfo[i].id);
                        if (!responseAccess.Equals("{}"))
                        {
                            var MetaData = JsonConvert.DeserializeObject<MetaDataStructer>(responseAccess);
                            for (int j = 0; j < MetaData.estateContacts.Count; j++)
                            {
                                var mobilebtn = new Button
                                {
                                    StyleId = MetaData.estateContacts[j].mobile,
                                    FontSize = 15,
                                    Text = "CELL: " + MetaData.estateContacts[j].mobile
                                };
                                // Same one-character hiding rule as in the branch above.
                                if (MetaData.estateContacts[j].mobile.Length == 1)
                                {
                                    mobilebtn.IsVisible = false;
                                }
                                else
                                {
                                    mobilebtn.IsVisible = true;
                                }
                                mobilebtn.Clicked += OnDynamicBtnClicked;
                                var landlinebtn = new Button
                                {
                                    StyleId = MetaData.estateContacts[j].office,
                                    FontSize = 15,
                                    Text = "LANDLINE: " + MetaData.estateContacts[j].office
                                };
                                if (MetaData.estateContacts[j].office.Length == 1)
                                {
                                    landlinebtn.IsVisible = false;
                                }
                                else
                                {
                                    landlinebtn.IsVisible = true;
                                }
                                landlinebtn.Clicked += OnDynamicBtnClicked;
                                var emailbtn = new Button
                                {
                                    StyleId = MetaData.estateContacts[j].email,
                                    FontSize = 15,
                                    Text = "EMAIL: " + MetaData.estateContacts[j].email
                                };
                                if (MetaData.estateContacts[j].email.Length == 1)
                                {
                                    emailbtn.IsVisible = false;
                                }
                                else
                                {
                                    emailbtn.IsVisible = true;
                                }
                                emailbtn.Clicked += OnDynamicBtnClickedEmail;
                                var card = new Frame
                                {

                                    BorderColor = bordercolor,
                                    CornerRadius = 5,
                                    Padding = 8,
                                    BackgroundColor = backgroundcolor,
                                    Margin = new Thickness(5, 0, 5, 0),
                                    Content = new StackLayout
                                    {
                                        Children = {
                                                new Label
                                                {
                                                    Text = MetaData.estateContacts[j].position + ": " + MetaData.estateContacts[j].name + " " + MetaData.estateContacts[j].surname,
                                                     FontSize = 15,
                                                     FontAttributes = FontAttributes.Bold,
                                                    HorizontalTextAlignment = TextAlignment.Center,
                                                     TextColor = textcolor
                                                },
                                                new BoxView { Color = boxcolor, HeightRequest = 2 , HorizontalOptions = LayoutOptions.Fill },

                                                mobilebtn,
                                                landlinebtn,
                                                emailbtn,

                                                new BoxView { Color = boxcolor, HeightRequest = 2 , HorizontalOptions = LayoutOptions.Fill},
                                                new Label
                                                {
                                                    Text = EstateListsInfo[i].name,
                                                    FontSize = 15,
                                                    FontAttributes = FontAttributes.Bold,
                                                    HorizontalTextAlignment = TextAlignment.Center,
                                                     TextColor = textcolor
                                                },

                                            }
                                    }
                                };
                                // Appended after any cards from earlier estates, keeping list
                                // order.
                                MainLayout.Children.Add(card);
                                NoDataImage.IsVisible = false;
                            }
                        }
                    }
                }

                // Reached only when every request and deserialization has succeeded.
                loading.IsRunning = false;
            }
            catch (Exception Ex)
            {
                // The spinner must be stopped here as well, because an exception skips the line
                // that stops it on success.
                loading.IsRunning = false;

                // Errors are classified by their message text; any exception whose message matches
                // neither test ends silently once the spinner stops.
                if (Ex.Message.Contains("Unable to resolve host"))
                {
                    // A ping to a public address separates "our host is unreachable" from "the
                    // device is offline": a reply means the network works and the server is at
                    // fault. The ping waits for up to the 2000 ms timeout without holding the page.
                    using System.Net.NetworkInformation.Ping myPing = new System.Net.NetworkInformation.Ping();
                    string host = "8.8.8.8";
                    int timeout = 2000;
                    System.Net.NetworkInformation.PingReply reply = await myPing.SendPingAsync(host, timeout);

                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {

                        await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else
                    {
                        // The result of the two-button alert is not read, so both buttons just
                        // close it.
                        await DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }

                }

                // When GetStringAsync receives a 500 response it throws, and the exception message
                // includes the reason phrase, which this test matches. A message can match both
                // tests, in which case two alerts are shown in turn.
                if (Ex.Message.Contains("Internal Server Error"))
                {
                    await DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                }

            }
        }

        /// <summary>
        /// The "///" prefix makes this an absolute Shell route, so navigation resets to the
        /// HomePage route rather than pushing onto the current stack.
        /// </summary>
        private async void Home_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }
    }
}
