/*
 * Shows the facilities of a chosen estate as a list of cards, each with buttons that open booking
 * popups. The constructor loads the estate list stored in Preferences into the picker.
 * getestatefacilities clears the layout and starts LoadFacilities. LoadFacilities sends the user
 * name and the estate's business key to the facilities endpoint and stores the raw reply. It then
 * adds one card per facility whose three time strings parse as dates. Each button carries the
 * facility's position in the reply in its StyleId, and the click handlers pass that index to the
 * popup page they open.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FacilitiesBooking : ContentPage
    {
        /// <summary>
        /// LoadFacilities appends "Facilities?Message=" and the escaped JSON query to this base
        /// address.
        /// </summary>
        private string Zero1URL = " https://portal.example/uapi/";

        /// <summary>
        /// Parallel to pickerEstate.Items: the entry at a picker index is the business key sent for
        /// the name shown at that index.
        /// </summary>
        List<string> EstateNames = new List<string>();
        /// <summary>
        /// These colours are read only when LoadFacilities builds a card, so changing them affects
        /// only cards built afterwards.
        /// </summary>
        Color TextColour = Color.Black;
        Color BRColour = Color.White;
        /// <summary>
        /// The whole deserialized estate list, including adjacent entries with the same name that
        /// getEstates leaves out of the picker.
        /// </summary>
        List<MyArray> EstateListsInfo = new List<MyArray>();
        public FacilitiesBooking()
        {
            // This must run before getEstates, which fills pickerEstate and hides controls
            // declared in the XAML.
            InitializeComponent();
            getEstates();
        }

        /// <summary>
        /// Changes only the page background; TextColour and BRColour are untouched, so existing
        /// cards keep their colours.
        /// </summary>
        private void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
            
        }


        private void LightModeChange()
        {
            main.BackgroundColor = Color.FromHex("#ebeef3");
        }

        /// <summary>
        /// The leading "///" makes this an absolute Shell route, so HomePage replaces the current
        /// navigation stack instead of being pushed onto it.
        /// </summary>
        async void Home_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }


        /// <summary>
        /// Sends a GET with a Basic credential plus the stored token header, then turns the reply
        /// into cards.
        /// </summary>
        async Task LoadFacilities()
        {
            MainLayout.Children.Clear();
            // A load whose estate is no longer the picked one stops adding cards.
            int estateIndex = pickerEstate.SelectedIndex;
            await Task.Delay(50);

            // This is set to 1 when any of a facility's three time strings fails to parse; the
            // else branch resets it so the next facility starts clean.
            int failed = 0;
            // When no token has been stored, the literal text "null" is sent as the header value.
            string UniqueToken = Preferences.Get("Zero1Token", "null");
            HttpClient client = new HttpClient();


            var authToken = Encoding.ASCII.GetBytes("app:YOUR_API_PASSWORD");
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
            client.DefaultRequestHeaders.Add("x-access-token", UniqueToken);


            string Zero1Username = Preferences.Get("Zero1Username", "NoSuchUser1236759263498dv9fbfd98");
            // With no estate picked, SelectedIndex is -1 and indexing EstateNames throws before
            // any request is made.
            var UniqueTokenDictionary = new FacilitiesAvalible()
            {
                UserName = Zero1Username,
                BusinessKey = EstateNames[pickerEstate.SelectedIndex]
            };
            // For example, user "u1" and key "K" give {"UserName":"u1","BusinessKey":"K"}, which
            // is escaped into the query string.
            string UniqueTokenInfo = JsonConvert.SerializeObject(UniqueTokenDictionary);
            string responseString;
            try
            {
                // A network or HTTP status failure shows its message and ends the load with no
                // cards.
                responseString = await client.GetStringAsync(Zero1URL + "Facilities?Message=" + Uri.EscapeDataString(UniqueTokenInfo));
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "Okay");
                return;
            }
            // This check runs before the caching below, so a reply for an estate that is no longer
            // picked never replaces the stored one.
            if (estateIndex != pickerEstate.SelectedIndex)
            {
                return;
            }
            // The raw JSON is stored whole, before any validation of the facility times.
            Preferences.Set("Zero1FacilitiespAPIResponse", responseString);


            var jsonResponse = JsonConvert.DeserializeObject<FacilitiesResponse>(responseString);//got json response


            // i indexes the full reply list, including skipped facilities, and is the index later
            // handed to the popups.
            for (int i = 0; i < jsonResponse.facilities.Count; i++)
            {
                // Parsing uses the current culture. SessionTime is only validated here and never
                // displayed.
                if (!DateTime.TryParse(jsonResponse.facilities[i].ClosingTime, out _))
                {
                    failed = 1;

                }
                if (!DateTime.TryParse(jsonResponse.facilities[i].OpeningTime, out _))
                {
                    failed = 1;
                }
                if (!DateTime.TryParse(jsonResponse.facilities[i].SessionTime, out _))
                {
                    failed = 1;
                }
                if (failed == 0)
                {

                    Label Estate_Name = new Label
                    {
                        Text = jsonResponse.facilities[i].FacilityName,
                        FontSize = 20,
                        HorizontalOptions = LayoutOptions.Center,
                        TextColor = TextColour
                    };


                    BoxView SSHorizontalLine = new BoxView
                    {
                        Color = Color.Gray,
                        HeightRequest = 2,
                        HorizontalOptions = LayoutOptions.Fill,
                    };
                    BoxView ESHorizontalLine = new BoxView
                    {
                        Color = Color.Gray,
                        HeightRequest = 2,
                        HorizontalOptions = LayoutOptions.Fill,
                    };
                    Label facinfo = new Label
                    {
                        Text = "VenueInfo: " + jsonResponse.facilities[i].VenueInfo,
                        FontSize = 14,
                        HorizontalOptions = LayoutOptions.Start,
                        TextColor = TextColour
                    };

                    Label OpenTime = new Label
                    {
                        Text = "Open: " + jsonResponse.facilities[i].OpeningTime,
                        FontSize = 14,
                        HorizontalOptions = LayoutOptions.Start,
                        TextColor = TextColour
                    };
                    Label CloseTime = new Label
                    {
                        Text = "Closed: " + jsonResponse.facilities[i].ClosingTime,
                        FontSize = 14,
                        HorizontalOptions = LayoutOptions.Start,
                        TextColor = TextColour
                    };

                    // StyleId carries i so the shared click handler can recover which facility was
                    // tapped.
                    Button MyBookingsbtn = new Button
                    {
                        Text = "My Bookings",
                        FontSize = 14,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        CornerRadius = 5,
                        TextColor = Color.White,
                        StyleId = i.ToString(),
                        BackgroundColor = Color.FromHex("#0077c0")
                    };MyBookingsbtn.Clicked += OnDynamicMyNookingsClicked;



                    Button MyAccountbtn = new Button
                    {
                        Text = "Make A Booking",
                        FontSize = 14,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        CornerRadius = 5,
                        TextColor = Color.White,
                        StyleId = i.ToString(),
                        BackgroundColor = Color.FromHex("#0077c0")
                    }; MyAccountbtn.Clicked += OnDynamicMakeABookingClicked;

                    // Each card stacks the name, a rule, the venue info, the opening and closing
                    // times, a rule, and then the two buttons.
                    Frame cardFrame = new Frame
                    {
                        BorderColor = Color.Gray,
                        CornerRadius = 5,
                        Padding = 8,
                        BackgroundColor = BRColour,
                        Margin = new Thickness(5, 0, 5, 0),
                        Content = new StackLayout
                        {
                            Children = { Estate_Name, SSHorizontalLine, facinfo,OpenTime,CloseTime,ESHorizontalLine,MyAccountbtn,MyBookingsbtn }
                        }
                    };

                    // The delay yields between cards, so the picker can change mid-loop; returning
                    // here stops the remaining cards from being added.
                    await Task.Delay(50);
                    if (estateIndex != pickerEstate.SelectedIndex)
                    {
                        return;
                    }
                    MainLayout.Children.Add(cardFrame);
                }
                else
                {
                    failed = 0;
                }


            }


        }
        /// <summary>
        /// Parses the index back from StyleId and pushes the booking popup, animated, through the
        /// popup navigation stack.
        /// </summary>
        private async void OnDynamicMakeABookingClicked(object sender, EventArgs e)
        {
            int FacilityIndex = int.Parse((sender as Button).StyleId);
            var page = new FacilitiesBookingMakeABooking(FacilityIndex);
            await PopupNavigation.Instance.PushAsync(page, true);
        }

        /// <summary>
        /// Same index round trip as the booking handler, but it opens the popup listing the user's
        /// bookings.
        /// </summary>
        private async void OnDynamicMyNookingsClicked(object sender, EventArgs e)
        {
            int FacilityIndex = int.Parse((sender as Button).StyleId);
            var page = new FacilitiesBookingMyBookings(FacilityIndex);
            await PopupNavigation.Instance.PushAsync(page, true);
        }

        /// <summary>
        /// Starts LoadFacilities without awaiting it, so this handler returns at the load's first
        /// await.
        /// </summary>
        private void getestatefacilities(object sender, EventArgs e)
        {
            MainLayout.Children.Clear();
            LoadFacilities();
        }
        /// <summary>
        /// When no list is stored, the default text is not JSON, so deserialization throws and the
        /// empty catch leaves the picker empty.
        /// </summary>
        void getEstates()
        {
            
            string FULLEstateList = Preferences.Get("EstateList", "SelectEstate");
            try
            {
                EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(FULLEstateList);


                // An entry is added only when its name differs from the next entry's. For example,
                // the names A, A, B give the picker A and B, and A uses the second entry's estate.
                // Duplicate names that are not adjacent all stay.
                for (int i = 0; i < EstateListsInfo.Count; ++i)
                {
                    if (i == EstateListsInfo.Count - 1)
                    {
                        pickerEstate.Items.Add(EstateListsInfo[i].name);
                        EstateNames.Add(EstateListsInfo[i].estate);

                    }
                    else if (!EstateListsInfo[i].name.Equals(EstateListsInfo[i + 1].name))
                    {
                        pickerEstate.Items.Add(EstateListsInfo[i].name);
                        EstateNames.Add(EstateListsInfo[i].estate);
                    }

                }
                // With a single estate, that estate is selected automatically and both the picker
                // and its label are hidden.
                int pickeramount = pickerEstate.Items.Count;
                if (pickeramount == 1 || pickeramount == -1)
                {
                    pickerEstate.SelectedIndex = 0;
                    pickerEstate.IsVisible = false;
                    SelectEstateDrop.IsVisible = false;
                }

            }
            catch (Exception)
            {


            }
        }

        /// <summary>
        /// Serialized as the Message query value; the property names become the JSON keys. ToString
        /// gives "UserName: BusinessKey: ".
        /// </summary>
        class FacilitiesAvalible
        {
            public string UserName { get; set; }
            public string BusinessKey { get; set; }

            public override string ToString()
            {
                return UserName + ": " + BusinessKey + ": ";
            }
        }
        /// <summary>
        /// One stored estate entry: name is shown in the picker and estate is sent as the business
        /// key.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            public string keyword { get; set; }
            public string name { get; set; }
            public string estate { get; set; }
            public string description { get; set; }
            public minimumAppVersions MinimumAppVersions { get; set; }
        }

        public class minimumAppVersions
        {
            public string iOS { get; set; }
            public string Android { get; set; }

        }

        /// <summary>
        /// The shape of the facilities reply; this page reads only the facilities list.
        /// </summary>
        public class FacilitiesResponse
        {
            public string Result { get; set; }
            public string Description { get; set; }
            public List<Facilities> facilities { get; set; }
        }

        /// <summary>
        /// Times arrive as strings, and a card is shown only when all three parse as DateTime.
        /// </summary>
        public class Facilities
        {
            public string FacilityName { get; set; }
            public string FacilityGuidId { get; set; }
            public string VenueInfo { get; set; }
            public string OpeningTime { get; set; }
            public string ClosingTime { get; set; }
            public string SessionTime { get; set; }
        }
    }
}
