/*
 * Shows the free time slots for one facility on a chosen date and books the slot the user picks.
 * The facility's name, hours and session length come from a facility list kept as JSON in
 * Preferences, at the position passed to the constructor. GetFacilitiesDetailsAsync fetches that
 * day's bookings, builds slots from opening to closing, drops any slot whose start is already
 * booked, and fills the picker and the StartTimeLst and EndTimeLst lists in the same order.
 * MakeABookingClicked uses the picker's selected index into those lists to build a booking POST,
 * then closes the popup on success or reloads the slots on failure. Both requests send Basic auth
 * and the stored token in an x-access-token header.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FacilitiesBookingMakeABooking : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Position of this facility in the cached facility list, used by both the slot refresh and
        /// the booking.
        /// </summary>
        int FacilityIndex;
        /// <summary>
        /// Base address; "Bookings" is appended for both the availability GET and the booking POST.
        /// </summary>
        string Zero1URL = @" https://manage.facility-service.example/uapi/";
        /// <summary>
        /// Start and end strings for each offered slot, kept in the same order as the picker's
        /// items so one SelectedIndex covers all three; each refresh replaces them with new lists.
        /// </summary>
        List<string> StartTimeLst = new List<string>();
        List<string> EndTimeLst = new List<string>();
        public FacilitiesBookingMakeABooking(int facilityIndex)
        {
            InitializeComponent();

            // Subscribed here so that every later date change reloads the slots for that date.
            datePicker.DateSelected += DateSelected;

            // Shows the year, abbreviated month, day and weekday name.
            DateButton.Text = DateTime.Today.ToString("yyyy MMM dd dddd");

            FacilityIndex = facilityIndex;

            // Not awaited, so the constructor returns at once and the picker fills when the
            // request finishes.
            GetFacilitiesDetailsAsync();

        }

        async void Home_Clicked(object sender, EventArgs e)
        {

            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();

        }

        public void DateSelected(object sender, EventArgs e)
        {
            // Booked times depend on the date, so the slot list is rebuilt after the label is
            // updated.
            DateButton.Text = datePicker.Date.ToString("yyyy MMM dd dddd");
            GetFacilitiesDetailsAsync();
        }

        async void ShowDatePicker(object sender, EventArgs e)
        {

            await Task.Delay(50);

            // Past dates cannot be picked; Focus opens the platform date dialog.
            datePicker.MinimumDate = DateTime.Today;
            datePicker.Focus();

        }

        async void MakeABookingClicked(object sender, EventArgs e)
        {
            await Task.Delay(50);

            // A null selection also covers a picker with no items, which happens when every slot
            // is booked.
            if (picker.SelectedItem == null)
            {

                await DisplayAlert("Please select a time slot.", "No time slot selected, Please select a time slot", "Okay");



            }
            else
            {
                // The facility list is read from the response cached in Preferences rather than
                // fetched again, and facilityIndex is used as an index into it. It must be a valid
                // position in that cached list.
                String responseJson = Preferences.Get("Zero1FacilitiespAPIResponse", "Null");

                var facilitiesResponse = JsonConvert.DeserializeObject<FacilitiesBooking.FacilitiesResponse>(responseJson);

                String receivedZero1Token = Preferences.Get("Zero1Token", "null");

                HttpClient client = new HttpClient();

                var byteArray = Encoding.ASCII.GetBytes("app:API_PASSWORD_PLACEHOLDER");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
                client.DefaultRequestHeaders.Add("x-access-token", receivedZero1Token);

                String username = Preferences.Get("Zero1Username", "NoSuchUser1236759263498dv9fbfd98");

                var request = new MakeAbooking();
                request.UserName = username;
                request.FacilityGuidId = facilitiesResponse.facilities[FacilityIndex].FacilityGuidId;
                // The index is valid only while these lists come from the same refresh that set
                // the picker's items.
                request.StartTime = StartTimeLst[picker.SelectedIndex];
                request.EndTime = EndTimeLst[picker.SelectedIndex];
                // Left null if nothing was typed; Newtonsoft then writes the property as null.
                request.Description = DescriptionEntry.Text;

                // The serialized request is nested under a "Message" property, giving a body such
                // as {"Message":{"UserName":...,"FacilityGuidId":...,...}}.
                var content = new StringContent("{\"Message\":" + JsonConvert.SerializeObject(request) + "}", Encoding.UTF8, "application/json");

                HttpResponseMessage Zero1BookingsAPIResponse;
                string responseStr;
                try
                {
                    // A network failure or timeout throws here, is shown in an alert, and the
                    // method returns without reloading the slots.
                    Zero1BookingsAPIResponse = await client.PostAsync(Zero1URL + "Bookings", content);
                    responseStr = await Zero1BookingsAPIResponse.Content.ReadAsStringAsync();
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Booking Failed", ex.Message, "Okay");
                    return;
                }

                if (Zero1BookingsAPIResponse.IsSuccessStatusCode)
                {
                    var bookingResponse = JsonConvert.DeserializeObject<BookedBookingsResponse>(responseStr);

                    // Success is decided by a substring of the raw JSON, not by
                    // bookingResponse.Result, so it matches only "Result":"Success" written with
                    // no spaces.
                    if (responseStr.Contains("\"Result\":\"Success\""))
                    {
                        await DisplayAlert("Booking Successful", bookingResponse.Description, "Okay");
                        await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
                    }
                    else
                    {
                        await DisplayAlert("Booking Failed", bookingResponse.Description, "Okay");
                        // Reloads the slots so that one taken in the meantime no longer appears.
                        GetFacilitiesDetailsAsync();
                    }


                }

            }
        }

        async Task GetFacilitiesDetailsAsync()
        {
            await Task.Delay(50);

            String responseJson = Preferences.Get("Zero1FacilitiespAPIResponse", "Null");

            var facilitiesResponse = JsonConvert.DeserializeObject<FacilitiesBooking.FacilitiesResponse>(responseJson);

            // A FacilityIndex outside the cached list throws here.
            BookingLabel.Text = "I would like to book the " + facilitiesResponse.facilities[FacilityIndex].FacilityName;

            // Only the hour and minute of SessionTime are used, so "01:30" gives a 90-minute
            // session.
            var sessionTime = Convert.ToDateTime(facilitiesResponse.facilities[FacilityIndex].SessionTime);
            var start = Convert.ToDateTime(facilitiesResponse.facilities[FacilityIndex].OpeningTime);
            var end = Convert.ToDateTime(facilitiesResponse.facilities[FacilityIndex].ClosingTime);

            // Rebuilds opening and closing times on today's date from hour and minute alone,
            // dropping any date part in the stored strings; "08:15" becomes today at 08:15. Both
            // bounds share a date, so the loop compares times of day only.
            DateTime startParsed = DateTime.Today.AddMinutes(
            int.Parse(start.ToString("HH")) * 60 +
            int.Parse(start.ToString("mm")));
            DateTime endParsed = DateTime.Today.AddMinutes(
            int.Parse(end.ToString("HH")) * 60 +
            int.Parse(end.ToString("mm")));

            // For "00:45" this gives 0 * 60 + 45 = 45 minutes.
            int durationOfSession = int.Parse(sessionTime.ToString("HH")) * 60 +
            int.Parse(sessionTime.ToString("mm"));

            // Minutes between the end of one slot and the start of the next; zero makes slots
            // back-to-back.
            int gapBetweenSessions = 0;




            String receivedZero1Token = Preferences.Get("Zero1Token", "null");

            HttpClient client = new HttpClient();

            var byteArray = Encoding.ASCII.GetBytes("app:API_PASSWORD_PLACEHOLDER");
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
            client.DefaultRequestHeaders.Add("x-access-token", receivedZero1Token);

            String username = Preferences.Get("Zero1Username", "NoSuchUser1236759263498dv9fbfd98");

            var request = new BookedBookingsAvalible();
            request.UserName = username;
            request.FacilityGuidId = facilitiesResponse.facilities[FacilityIndex].FacilityGuidId;
            // Asks for the whole chosen day, from midnight to 23:59.
            request.FromDate = datePicker.Date.ToString("yyyy-MM-dd") + " 00:00";
            request.ToDate = datePicker.Date.ToString("yyyy-MM-dd") + " 23:59";


            string responseStr;
            try
            {
                // The request object is serialized to JSON and URL-escaped into the Message query
                // parameter.
                responseStr = await client.GetStringAsync(Zero1URL + "Bookings?Message=" + Uri.EscapeDataString(JsonConvert.SerializeObject(request)));
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "Okay");
                return;
            }
            // A date picked while this request ran has started its own refresh, which fills the
            // slots instead.
            if (request.FromDate != datePicker.Date.ToString("yyyy-MM-dd") + " 00:00")
            {
                return;
            }

            var bookingResponse = JsonConvert.DeserializeObject<BookedBookingsResponse>(responseStr);




            List<String> timeSlots = new List<String>();

            StartTimeLst = new List<string>();
            EndTimeLst = new List<string>();

            // Slots run from opening time in steps of session length plus gap, and a slot is
            // offered only if it ends by closing. With opening 08:00, closing 10:00 and
            // 45-minute sessions, the slots start at 08:00 and 08:45; one at 09:30 would end at
            // 10:15, past closing.
            for (DateTime i = startParsed;
                i.AddMinutes(durationOfSession) <= endParsed;
                i = i.AddMinutes(durationOfSession + gapBetweenSessions))
            {
                // Compared with each booking's StartDt as plain text, so a match needs exactly
                // "yyyy-MM-dd HH:mm:ss"; the 08:45 slot gives the chosen date followed by "
                // 08:45:00".
                var tempStartDT = datePicker.Date.ToString("yyyy-MM-dd ") + i.ToString("HH:mm:ss");

                int matchfound = 0;

                // Only a booking that starts exactly at this slot hides it; a booking whose start
                // falls between slot starts hides none.
                for (int j = 0; j < bookingResponse.Bookings.Count; j++)
                {



                    if (tempStartDT.Equals(bookingResponse.Bookings[j].StartDt))
                    {
                        matchfound = 1;
                    }



                }

                if (matchfound == 0)
                {

                    // The display text looks like "08:00 - 08:45", while the stored strings also
                    // carry the date and seconds for the booking request.
                    timeSlots.Add(i.ToString("HH:mm") + " - " + i.AddMinutes(durationOfSession).ToString("HH:mm"));
                    StartTimeLst.Add(datePicker.Date.ToString("yyyy-MM-dd ") + i.ToString("HH:mm:ss"));
                    EndTimeLst.Add(datePicker.Date.ToString("yyyy-MM-dd ") + i.AddMinutes(durationOfSession).ToString("HH:mm:ss"));

                }


            }

            picker.ItemsSource = timeSlots;

        }

        /// <summary>
        /// One shape serves both calls: the availability GET fills Bookings, and the booking POST
        /// fills Result and Description.
        /// </summary>
        public class BookedBookingsResponse
        {
            public String Result { get; set; }
            public String Description { get; set; }
            public String BookingGuidId { get; set; }
            public String Status { get; set; }
            public String Error { get; set; }
            public List<BookedBookings> Bookings { get; set; }


        }

        public class BookedBookings
        {
            public String BookingGuidId { get; set; }
            public String StartDt { get; set; }
            public String EndDt { get; set; }
            public String UserBooked { get; set; }
            public String Status { get; set; }
            public String Description { get; set; }
        }


        /// <summary>
        /// Query sent to the availability GET: one facility, over the date range in FromDate and
        /// ToDate.
        /// </summary>
        private class BookedBookingsAvalible
        {
            public String UserName { get; set; }
            public String FacilityGuidId { get; set; }
            public String FromDate { get; set; }

            public String ToDate { get; set; }

            public override string ToString()
            {
                // Joins the fields with ": " to give a readable one-line form.
                return this.UserName + ": " + this.FacilityGuidId + ": " + this.FromDate + ": " + this.ToDate + ":";
            }
        }

        /// <summary>
        /// Body of the booking POST, sent nested under "Message".
        /// </summary>
        private class MakeAbooking
        {
            public String UserName { get; set; }
            public String FacilityGuidId { get; set; }
            public String StartTime { get; set; }
            public String EndTime { get; set; }
            public String Description { get; set; }

            public override string ToString()
            {
                return this.UserName + ": " + this.FacilityGuidId + ": " + this.StartTime + ": " + this.EndTime + ": " + this.Description + ": ";
            }
        }

    }
}
