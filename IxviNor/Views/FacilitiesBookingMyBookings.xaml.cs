/*
 * Shows the signed-in user's bookings for one facility in a popup and lets the user delete them.
 * The constructor starts a load that reads the cached facilities response from preferences, picks
 * the facility at the given index, and fetches a year of bookings from the bookings endpoint. Each
 * booking marked as the user's own becomes a card with a delete button, and the button's StyleId
 * carries the booking id to the click handler. After a delete attempt, whether it succeeds or
 * fails, the same load runs again and rebuilds the cards. Both requests pass their JSON model as a
 * URL-encoded Message query parameter.
 */
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Syncfusion.Pdf.Graphics;
using Syncfusion.SfPdfViewer.XForms;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FacilitiesBookingMyBookings : PopupPage
    {
        private int FacilityIndex;
        /// <summary>
        /// Base address that both requests extend with "Bookings?Message=" and the encoded JSON.
        /// </summary>
        string Zero1URL = "https://manage.portal.example/uapi/";
        Color TextColour = Color.Black;
        Color BRColour = Color.White;

        /// <summary>
        /// facilityIndex is the position of the facility in the cached facilities list, and both the
        /// listing and the delete requests depend on it.
        /// </summary>
        public FacilitiesBookingMyBookings(int facilityIndex)
        {
            InitializeComponent();
            // The spinner starts before the load and is stopped either after the cards are built
            // or in the request's error path.
            loading.IsRunning = true;
            FacilityIndex = facilityIndex;
            // The returned task is not awaited, so the constructor returns as soon as the load
            // reaches its first await and the cards are filled in afterwards.
            GetFacilitiesBookingDetails();
        }

        private async void Home_Clicked(object sender, EventArgs e)
        {
            // Closes this popup with animation.
            await PopupNavigation.Instance.PopAsync(true);
        }



        //Gets details of all bookings made to the current logged in user.
        async Task GetFacilitiesBookingDetails()
        {
            // The list is cleared first because this method runs again after every delete attempt,
            // and without the clear the old cards would stay next to the new ones.
            MainLayout.Children.Clear();
            //User data from the API
            var zero1FacilitiesAPIResponse = Preferences.Get("Zero1FacilitiespAPIResponse", "Null");
            // The facilities list comes from the response cached in preferences, so FacilityIndex
            // must be a valid index into that cached list, or this line throws.
            var jsonResponse = JsonConvert.DeserializeObject<FacilitiesBooking.FacilitiesResponse>(zero1FacilitiesAPIResponse);

            FacilityName.Text = jsonResponse.facilities[FacilityIndex].FacilityName;
            
            {

                // If no token is stored, the fallback string "null" is sent in the x-access-token
                // header.
                var zero1Token = Preferences.Get("Zero1Token", "null");
                #region Facilities booking REST API Call
                //API caller
                var httpClient = new HttpClient();
                //Authorization header value, composed of the username and password of the Api account, base64 encoded.
                var byteArray = Encoding.ASCII.GetBytes("API_USERNAME:API_PASSWORD");
                // Each request carries two credentials: Basic authorization plus the
                // x-access-token header from the stored token.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
                httpClient.DefaultRequestHeaders.Add("x-access-token", zero1Token);

                // Username
                var zero1Username = Preferences.Get("Zero1Username", "NoSuchUser1236759263498dv9fbfd98");

                // The range runs from today at 00:00 to the same calendar day one year later at
                // 23:59, both as "yyyy-MM-dd HH:mm" text. BookingGuidId is left unset, and
                // Newtonsoft by default still writes it as null.
                var apiRequestContent = new GETBookedBookings()
                {
                    UserName = zero1Username,
                    FacilityGuidId = jsonResponse.facilities[FacilityIndex].FacilityGuidId,
                    FromDate = $"{DateTime.Today.ToString("yyyy-MM-dd")} 00:00",
                    ToDate = $"{DateTime.Today.AddYears(1).ToString("yyyy-MM-dd")} 23:59"
            };

                // The whole request object goes to the server as JSON in the Message query
                // parameter, not as a request body, URL-encoded.
                var bookingContent = Uri.EscapeDataString(JsonConvert.SerializeObject(apiRequestContent));

                //Get the facility bookings api call
                string Zero1BookingspAPIResponse;
                // GetStringAsync throws on network errors and on non-success status codes, so both
                // stop the spinner, show the exception message and return with no cards built.
                try
                {
                    Zero1BookingspAPIResponse = await httpClient.GetStringAsync(Zero1URL + "Bookings?Message=" + bookingContent);
                }
                catch (Exception ex)
                {
                    loading.IsRunning = false;
                    await DisplayAlert("Error", ex.Message, "Okay");
                    return;
                }

                var BookingsjsonResponse = JsonConvert.DeserializeObject<FacilitiesBookingMakeABooking.BookedBookingsResponse>(Zero1BookingspAPIResponse);
                #endregion

                // Every branch below reassigns this before the label uses it, so a description
                // never carries over from one card to the next.
                string Descriptionstring = "";
                for (int i = 0; i < BookingsjsonResponse.Bookings.Count; i++)
                {
                    // A booking gets a card only when UserBooked is exactly the string "1". All
                    // other bookings in the response are skipped.
                    if (BookingsjsonResponse.Bookings[i].UserBooked.Equals("1"))
                    {
                        // The literal text "null" from the server marks a missing description and
                        // gets replaced by placeholder text.
                        if (!BookingsjsonResponse.Bookings[i].Description.Equals("null"))
                        {
                            Descriptionstring = BookingsjsonResponse.Bookings[i].Description;
                        }
                        else 
                        {
                            Descriptionstring = "No description for this even.";
                        }
                        

                        // Add a Label to the StackLayout
                        var BuildingNameLabel = new Label
                        {
                            Text = jsonResponse.facilities[FacilityIndex].FacilityName,
                            FontSize = 20,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = TextColour,
                        };

                        // Line
                        var boxViewline1 = new BoxView
                        {
                            Color = Color.Gray,
                            HeightRequest = 2,
                            HorizontalOptions = LayoutOptions.Fill
                        };

                        // A second BoxView instance is needed because a Xamarin.Forms view can
                        // belong to only one parent, so one divider can't be reused in two places.
                        var boxViewline2 = new BoxView
                        {
                            Color = Color.Gray,
                            HeightRequest = 2,
                            HorizontalOptions = LayoutOptions.Fill
                        };

                        // Start and end times are shown exactly as the server formats them.
                        var StartDetailsLabel = new Label
                        {
                            Text = "Start Time: " + BookingsjsonResponse.Bookings[i].StartDt,
                            FontSize = 14,
                            HorizontalOptions = LayoutOptions.Start,
                            TextColor = TextColour,
                        };

                        var EndDetailsLabel = new Label
                        {
                            Text = "End Time: " + BookingsjsonResponse.Bookings[i].EndDt,
                            FontSize = 14,
                            HorizontalOptions = LayoutOptions.Start,
                            TextColor = TextColour,
                        };


                        var DescriptionDetailsLabel = new Label
                        {
                            Text = "Description: " + Descriptionstring,
                            FontSize = 14,
                            HorizontalOptions = LayoutOptions.Start,
                            TextColor = TextColour,
                        };

                        // StyleId stores the booking's id so that the shared click handler can
                        // tell which booking the button belongs to.
                        var DeleteBtn = new Button
                        {
                            Text = "Delete Booking",
                            FontSize = 14,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            StyleId = BookingsjsonResponse.Bookings[i].BookingGuidId,
                            CornerRadius = 5,
                            TextColor = Color.White,
                            BackgroundColor = Color.FromHex("#d14242"),
                        };
                        // One handler serves every card's button. It tells them apart only by the
                        // button's StyleId.
                        DeleteBtn.Clicked += OnDynamicDeleteBookingClicked;


                        // Add the Label to a Frame
                        var frame = new Frame
                        {
                            BorderColor = Color.Gray,
                            CornerRadius = 5,
                            Padding = 8,
                            BackgroundColor = BRColour, // Set your desired background color
                            Margin = new Thickness(5, 0, 5, 0),
                            Content = new StackLayout
                            {
                                Children =
                                {
                                    BuildingNameLabel,
                                    boxViewline1,
                                    StartDetailsLabel,
                                    EndDetailsLabel,
                                    DescriptionDetailsLabel,
                                    boxViewline2,
                                    DeleteBtn
                                }
                            }
                        };

                        // Add the Frame to your StackLayout for one building card
                        var cardFrame = frame;

                        // Awaiting a 50 ms delay before each card returns control to the UI
                        // thread, so the cards appear one at a time instead of all at once.
                        await Task.Delay(50);
                        // Add each card to the main stack
                        MainLayout.Children.Add(cardFrame);
                    }
                }


            }
            // Also reached when no booking matched, which leaves the list empty.
            loading.IsRunning = false;
        }

        /// <summary>
        /// Asks for confirmation, sends a DELETE for the booking named by the clicked button, shows
        /// the outcome, and then reloads the list.
        /// </summary>
        private async void OnDynamicDeleteBookingClicked(object sender, EventArgs e)
        {
            var btn = sender as Button;
            // This is the booking id that was placed in StyleId when the card was built.
            String myId = btn.StyleId;

            // DisplayAlert returns true only when the accept button ("Yes, Delete the booking.")
            // is pressed.
            var userConfirmed = await DisplayAlert("Delete Booking", "Are you sure you would like to delete this booking ?", "Yes, Delete the booking.", "No, Do NOT delete the booking.");

            if (userConfirmed)
            {
                #region delete API caller
                // User data from the API
                var zero1FacilitiesAPIResponse = Preferences.Get("Zero1FacilitiespAPIResponse", "Null");
                // The facility id is read again from the cached facilities by FacilityIndex, so it
                // matches the facility used for the listing.
                var jsonResponse = JsonConvert.DeserializeObject<FacilitiesBooking.FacilitiesResponse>(zero1FacilitiesAPIResponse);

                //API caller
                var httpClient = new HttpClient();
                //Authorization header value, composed of the username and password of the Api account, base64 encoded.
                var byteArray = Encoding.ASCII.GetBytes("API_USERNAME:API_PASSWORD");
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                var zero1Token = Preferences.Get("Zero1Token", "null");
                //Get the right Zero1Token
                httpClient.DefaultRequestHeaders.Add("x-access-token", zero1Token);

                // Username
                var zero1Username = Preferences.Get("Zero1Username", "NoSuchUser1236759263498dv9fbfd98");

                // The id read from the button is sent together with the user and facility ids.
                var apiRequestContent = new DELBookedBookings()
                {
                    UserName = zero1Username,
                    FacilityGuidId = jsonResponse.facilities[FacilityIndex].FacilityGuidId,
                    BookingGuidId = myId
                };

                // The request is encoded the same way as the listing request but sent with the
                // DELETE verb.
                var bookingContent = Uri.EscapeDataString(JsonConvert.SerializeObject(apiRequestContent));

                // A request that fails on the way is reported as a failed delete.
                HttpResponseMessage Zero1BookingspAPIResponse = null;
                string Zero1BookingspAPIResponseString = null;
                // The catch swallows the exception. A failed send leaves the response null, which
                // leads to the failure branch below.
                try
                {
                    //Delete the booking api call
                    Zero1BookingspAPIResponse = await httpClient.DeleteAsync(Zero1URL + "Bookings?Message=" + bookingContent);

                    //Get Response String
                    Zero1BookingspAPIResponseString = await Zero1BookingspAPIResponse.Content.ReadAsStringAsync();
                }
                catch (Exception) { }

                #endregion


                // A missing response and a non-success status both fall to the same failure
                // message.
                if (Zero1BookingspAPIResponse != null && Zero1BookingspAPIResponse.IsSuccessStatusCode)
                {
                    // The body is parsed only once the status says it is the success reply.
                    var BookingsjsonResponse = JsonConvert.DeserializeObject<FacilitiesBookingMakeABooking.BookedBookingsResponse>(Zero1BookingspAPIResponseString);
                    // The alert shows the Description text from the server's reply.
                    await DisplayAlert("Booking Deleted Status", BookingsjsonResponse.Description, "Okay");
                    // The reload is not awaited. It clears and rebuilds the cards, so a deleted
                    // booking no longer appears if the server has removed it.
                    GetFacilitiesBookingDetails();
                }
                else
                {
                    await DisplayAlert("Booking Failed To Deleted", "The booking has NOT been deleted, something when wrong. Please try again in a few minutes.", "Okay");
                    // The list is reloaded on failure as well, so it reflects what the server
                    // currently holds.
                    GetFacilitiesBookingDetails();
                }
            }
        }


        #region API Models
        /// <summary>
        /// Request model for the listing call. Newtonsoft uses the property names as JSON keys.
        /// ToString joins the fields with ": ", so UserName "a", FacilityGuidId "f", FromDate "x",
        /// ToDate "y" and a null BookingGuidId give "a: f: x: y: :", because a null is concatenated
        /// as empty text.
        /// </summary>
        private class GETBookedBookings
        {
            public string UserName { get; set; }
            public string FacilityGuidId { get; set; }
            public string FromDate { get; set; }
            public string ToDate { get; set; }
            public string BookingGuidId { get; set; }
            public override string ToString()
            {
                return UserName + ": " + FacilityGuidId + ": " + FromDate + ": " + ToDate + ": " + BookingGuidId + ":";
            }
        }

        /// <summary>
        /// Request model for the delete call. It carries only the user, the facility and the
        /// booking id. ToString joins the fields in the same way, for example "a: f: b:".
        /// </summary>
        private class DELBookedBookings
        {
            public string UserName { get; set; }
            public string FacilityGuidId { get; set; }
            public string BookingGuidId { get; set; }
            public override string ToString()
            {
                return UserName + ": " + FacilityGuidId + ": " + BookingGuidId + ":";
            }
        }


        #endregion
    }
}
