/*
 * Drives the resident app through a scripted phone and a fake portal to check the profile page,
 * the contractors permission form, facility bookings, the side menu and push registration. Each
 * test logs in through the Harness helpers and moves through the Shell, either by tapping labelled
 * screen elements or by routing directly. It then checks three things together: the rendered
 * screen text, the values the app stored in Preferences or SecureStorage, and the data the portal
 * recorded. Stored values are always read through Phone.OnUi, so the Xamarin.Essentials calls run
 * on the UI thread. WaitIdle is called wherever a later assertion depends on background work
 * having finished.
 */
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace IxviNor.Tests
{
    public class ProfileFormsBookingsMenuTests : Harness
    {
        /// <summary>
        /// Opens a page by Shell route rather than through the side menu. GoToAsync is started on
        /// the UI thread, and WaitIdle follows so the next Tap or WaitFor runs against the settled
        /// page.
        /// </summary>
        void Go(string route)
        {
            Phone.OnUi(() => Shell.Current.GoToAsync(route));
            Phone.WaitIdle();
        }

        /// <summary>
        /// Finds the first screen line whose trimmed text equals the label and taps the element on
        /// the line right after it, where the label's switch is rendered. Number turns that line
        /// into the target of the tap command.
        /// </summary>
        void TapTheSwitchAfter(string label)
        {
            var screen = Phone.Screen.Split('\n').ToList();
            Do("tap " + Number(screen[screen.FindIndex(l => l.Trim() == label) + 1]));
        }

        [Fact]
        public void ProfileIsLoadedSavedAndItsPinChanged()
        {
            LoggedIn("0821111111", "111111");
            Tap("Slider");
            Tap("menu My Profile");
            WaitFor("FirstName: Thandi");
            // Opening the profile stores the account's estate code under FaultKW. For this account
            // the code is OH1.
            Assert.Equal("OH1", Phone.OnUi(() => Preferences.Get("FaultKW", "")));
            // A single space counts as blank, so saving is refused with an alert that must be
            // dismissed before editing again.
            Type("FirstName", " ");
            Assert.Contains("first name field cannot be blank", Tap("SaveChanges"));
            Tap("OK");
            Type("FirstName", "Thandeka");
            // Toggling remember-pin before saving is what must leave RememberMyPinSet true after
            // the update.
            Tap("RemPinToggle");
            Tap("SaveChanges");
            WaitFor("Account Updated");
            Assert.Equal("Thandeka", Portal.Data.accounts.Single(a => a.mobile == "0821111111").firstname);
            Assert.True(Phone.OnUi(() => Preferences.Get("RememberMyPinSet", false)));
            Tap("OK");

            // The PIN change is checked twice: a mismatched confirmation is refused first, then
            // the matching pair is accepted. The new PIN must reach the portal account and
            // SecureStorage under password, while the plain Preferences key password stays absent.
            Tap("Change my pin");
            Type("EnteredPassword", "123456");
            Type("EnteredConfirmPassword", "123457");
            Assert.Contains("do not match", Tap("CHANGE PIN"));
            Tap("OK");
            Type("EnteredConfirmPassword", "123456");
            Tap("CHANGE PIN");
            WaitFor("Your PIN has been changed");
            Assert.Contains("== MyProfile", Tap("OK"));
            Assert.Equal("123456", Portal.Data.accounts.Single(a => a.mobile == "0821111111").password);
            Assert.Equal("123456", Phone.OnUi(() => SecureStorage.GetAsync("password").Result));
            Assert.Null(Phone.OnUi(() => Preferences.Get("password", (string)null)));
        }

        [Fact]
        public void DeletingTheAccountAsksFirstAndReturnsToLogin()
        {
            LoggedIn("0821111111", "111111");
            Tap("Slider");
            Tap("menu My Profile");
            Tap("DeleteAccount");
            // Cancel on the confirmation keeps the resident on MyProfile and sends nothing.
            Assert.Contains("== MyProfile", Tap("Cancel"));
            // Makes the portal reject the PUT to the usermeta path, so the failure branch runs.
            // The stored UserName must survive that failure unchanged.
            Fails("PUT", "/api2/access/usermeta/");
            Tap("DeleteAccount");
            Tap("Yes");
            WaitFor("Your account could not be deleted");
            Assert.Equal("0821111111", Phone.OnUi(() => Preferences.Get("UserName", "")));
            Tap("Okay");
            // Mended lifts the failure, so the repeated attempt succeeds.
            Mended();
            Tap("DeleteAccount");
            Tap("Yes");
            WaitFor("Your account has been deleted");
            Assert.Contains("Welcome to IxviNor", Tap("Okay"));
            // After deletion, UserName holds the literal string "null" rather than being removed,
            // and the app is back on the welcome screen.
            Assert.Equal("null", Phone.OnUi(() => Preferences.Get("UserName", "")));
        }

        [Fact]
        public void ProfileKeysEachFaultEstateByItsPickerEntry()
        {
            LoggedIn("0822222222", "222222");
            Tap("Slider");
            Tap("menu My Profile");
            WaitFor("FirstName: Pieter");
            // This account's estate code lands under FaultKW0 instead of the plain FaultKW key
            // used for the first account.
            Assert.Equal("SR2", Phone.OnUi(() => Preferences.Get("FaultKW0", "")));
        }

        [Fact]
        public void ContractorsFormWritesThePdfShowsItAndMailsTheChosenGroup()
        {
            LoggedInWithMetadata("0821111111", "111111");
            Go("ContractorsPermissionForm");
            WaitFor("(Company name)");
            // Lets the form finish loading before the estate key is checked and fields are typed
            // into.
            Phone.WaitIdle();
            Assert.Equal("OH1", Phone.OnUi(() => Preferences.Get("FaultKW", "")));
            Type("(Company name)", "Bright Builders");
            Type("(Number of workers)", "4");
            Tap("2026 Dec");
            // The date command answers the picker opened by the tap above, choosing a date one
            // week ahead of today.
            Do($"date {DateTime.Today.AddDays(7):yyyy-MM-dd}");
            Tap("switch: off");
            TapTheSwitchAfter("Workers on site");
            Type("Worker name 1", "Peter");
            // Turning on "Add Another ?" must add a second worker name field to the form.
            TapTheSwitchAfter("Add Another ?");
            Assert.Contains("(Worker name 2)", Phone.Screen);
            // N resolves the picker from its label, and the estate manager group chosen here
            // decides the mail recipients.
            Do($"pick {N("pickerEmailContacts")} Estate manager");
            Tap("button: Submit");
            // Submit writes the PDF and opens it in the viewer. The viewer text shows each field
            // label followed directly by its value, which is why the expected strings run
            // together.
            var viewer = WaitFor("== SolneTroPDFViewer");
            Assert.Contains("ContractorsFormRequest.pdf", viewer);
            Assert.Contains("Syncfusion trial", viewer);
            Assert.Contains("Company nameBright Builders", viewer);
            Assert.Contains("Monday True", viewer);
            Assert.Contains("Worker name 1Peter", viewer);
            // Exactly one mail must be logged, addressed to both contacts of the chosen group with
            // the PDF attached.
            var mail = Phone.DeviceLog.Single(l => l.StartsWith("mail:"));
            Assert.Contains("to manager@oakhill.example; office@oakhill.example | subject Contractors on site work request", mail);
            Assert.Contains("attached [ContractorsFormRequest.pdf]", mail);
        }

        [Fact]
        public void FreeSlotIsBookedOnceListedAndDeleted()
        {
            LoggedInWithMetadata("0821111111", "111111");
            Go("FacilitiesBooking");
            WaitFor("Tennis court");
            Tap("Make A Booking");
            // Booking without a time slot is refused with an alert.
            Assert.Contains("ALERT Please select a time slot.", Tap("Make Booking"));
            Tap("Okay");
            Tap("DateButton");
            var day = DateTime.Today.AddDays(2);
            Do($"date {day:yyyy-MM-dd}");
            Do($"pick {N("Select a time slot")} 09:00 - 10:00");
            Type("DescriptionEntry", "Doubles");
            Tap("Make Booking");
            WaitFor("ALERT Booking Successful");
            Tap("Okay");
            var booking = Portal.Data.bookings.Single();
            // The portal stores the start as the chosen date plus 09:00:00, together with the
            // description.
            Assert.Equal(($"{day:yyyy-MM-dd} 09:00:00", "Doubles"), (booking.StartDt, booking.Description));

            Tap("Make A Booking");
            Tap("DateButton");
            Do($"date {day:yyyy-MM-dd}");
            // Reopening the same day reloads the slots, and the booked 09:00 - 10:00 slot must be
            // gone while 08:00 - 09:00 remains.
            Assert.DoesNotContain("09:00 - 10:00", WaitFor("items: 08:00 - 09:00"));

            // A booking from another number is written straight into the portal after the slot
            // list has loaded. The app still offers 10:00 - 11:00, so the portal refuses it and
            // the app reports Booking Failed.
            Portal.Data.bookings.Add(new global::Portal.Booking { BookingGuidId = "other", FacilityGuidId = booking.FacilityGuidId, UserName = "0823333333", StartDt = $"{day:yyyy-MM-dd} 10:00:00", EndDt = $"{day:yyyy-MM-dd} 11:00:00" });
            Do($"pick {N("Select a time slot")} 10:00 - 11:00");
            Tap("Make Booking");
            WaitFor("ALERT Booking Failed");
            Tap("Okay");
            Tap("x.png");

            var mine = Tap("My Bookings");
            WaitFor("Doubles");
            // The resident's list must not show the 10:00 slot, because the refused booking was
            // never stored for this resident.
            Assert.DoesNotContain("10:00", Phone.Screen.Split('\n').Where(l => l.Contains("Doubles")));
            Tap("Delete Booking");
            Tap("No, Do NOT delete the booking.");
            // Declining the delete keeps both bookings. Confirming it removes only the resident's
            // own booking, leaving "other".
            Assert.Equal(2, Portal.Data.bookings.Count);
            Tap("Delete Booking");
            Tap("Yes, Delete the booking.");
            WaitFor("The booking has been deleted.");
            Assert.Equal(new[] { "other" }, Portal.Data.bookings.Select(b => b.BookingGuidId));
        }

        [Fact]
        public void SlotsEndByClosingTimeFromTheFirstLogin()
        {
            // Uses a plain login from a registered folder instead of the metadata login, and
            // WaitIdle lets the first-login data finish storing.
            LoggedIn("0821111111", "111111", Registered("0821111111", ",\"UseBiometrics\":\"False\"", "111111"));
            Phone.WaitIdle();
            Go("FacilitiesBooking");
            WaitFor("Clubhouse");
            // Taps the second Make A Booking button on the screen, which belongs to the second
            // facility listed.
            Do("tap " + Number(Phone.Screen.Split('\n').Where(l => l.Contains("Make A Booking")).ElementAt(1)));
            // That facility's two-hour slots must stop before 14:00 - 16:00.
            Assert.DoesNotContain("14:00 - 16:00", WaitFor("items: 10:00 - 12:00"));
        }

        [Fact]
        public void SideMenuFollowsTheFlagsAfterTheShellIsBuiltAgainAndLogoutReturnsToLogin()
        {
            LoggedInWithMetadata("0821111111", "111111");
            // Disposing the phone and logging in again over the same data folder rebuilds the
            // Shell from the stored flags alone.
            Phone.Dispose();
            LoggedIn("0821111111", "111111", Phone.DataFolder);
            var menu = Tap("Slider");
            foreach (var entry in new[] { "Estate Issues", "Scan To Entry/Exit", "Contractors Permission Forms", "Facilities Booking", "My Profile", "Info" })
                Assert.Contains("menu " + entry, menu);
            // The menu must show these entries and must hide Newsletters.
            Assert.DoesNotContain("menu Newsletters", menu);
            Assert.Contains("== BarcodeScan", Tap("menu Scan To Entry/Exit"));
            Tap("HeaderImage");
            WaitFor("== HomePage");
            Tap("Slider");
            Tap("menu Scan To Entry/Exit");
            // Sets a location, then feeds an access code for lane 1. The portal gate log must hold
            // exactly one opening for this mobile.
            Do("gps -25.7500 28.1900");
            Do("scan {\"type\":\"access\",\"panel\":\"OH-MAIN\",\"lane\":\"1\"}");
            WaitFor("== HomePage");
            Assert.Equal(new[] { "OH-MAIN lane 1 opened for 0821111111" }, Portal.GateLog);
            // The menu line ending in "] menu" is an entry with no title, and tapping it must lead
            // to the login page.
            var blank = Tap("Slider").Split('\n').Single(l => l.TrimEnd().EndsWith("] menu"));
            Assert.Contains("== LoginPage", Do("tap " + Number(blank)));
            Type("EnteredPassword", "111111");
            Tap("LOGIN");
            WaitFor("== HomePage");
            Tap("Slider");
            var login = Tap("menu Logout");
            Assert.Contains("== LoginPage", login);
            // Logout must also lead to login, with the home page no longer on screen.
            Assert.DoesNotContain("== HomePage", Phone.Screen);
        }

        [Fact]
        public void PushIdOfTheConfiguredAppReachesTheProfile()
        {
            LoggedIn("0821111111", "111111");
            // Logging in subscribes to push for the configured app. The same subscription id must
            // then show under PushIdDetails and be stored under the OneSignal preference.
            Assert.Contains("push: subscribed to app YOUR_ONESIGNAL_APP_ID_1 as ", string.Join("\n", Phone.DeviceLog));
            var id = Phone.OnUi(() => OneSignalSDK.Xamarin.OneSignal.Default.PushSubscriptionState.userId);
            Tap("Slider");
            Tap("menu My Profile");
            Tap("PushIdDetails");
            Assert.Contains("PushIdDetails: " + id, Phone.Screen);
            Assert.Equal(id, Phone.OnUi(() => Preferences.Get("OneSignal", "")));

            // A fresh phone, given a package name that is not listed and a new folder, must write
            // no push log lines at all.
            var settings = global::Phone.PhoneSettings.Load(null);
            settings.PackageName = "com.example.unlisted";
            Start(NewFolder(), settings);
            Assert.DoesNotContain(Phone.DeviceLog, l => l.StartsWith("push:"));
        }
    }
}
