using System.Linq;
using Xunit;

namespace IxviNor.Tests
{
    public class GateFaultsContactsPanicTests : Harness
    {
        /// <summary>
        /// Scanned QR texts are JSON naming an access panel and a lane. The main gate is fenced:
        /// its range is kept in preferences under the panel name. The side gate opens with no
        /// distance check.
        /// </summary>
        const string MainGate = "{\"type\":\"access\",\"panel\":\"OH-MAIN\",\"lane\":\"1\"}";
        const string SideGate = "{\"type\":\"access\",\"panel\":\"OH-SIDE\",\"lane\":\"2\"}";

        /// <summary>
        /// A text that is not access JSON is refused. Scanning the fenced gate from the default fix
        /// reports 474 m and opens nothing. The gate opens once, and the speaker is used, only
        /// after the gps command moves the fix inside the range.
        /// </summary>
        [Fact]
        public void ScanOpensAFencedGateOnceThePhoneIsInRange()
        {
            LoggedIn("0821111111", "111111");
            Tap("tile2: scan.png");
            Assert.Contains("ALERT Incorrect Barcode", Do("scan hello"));
            Tap("Okay");
            Do("scan " + MainGate);
            WaitFor("474 Meters away.");
            Assert.Empty(Portal.GateLog);
            Do("gps -25.7500 28.1900");
            WaitFor("== HomePage");
            Assert.Equal(new[] { "OH-MAIN lane 1 opened for 0821111111" }, Portal.GateLog);
            Assert.Contains(Phone.DeviceLog, l => l.StartsWith("speaker:"));
            // The gate's settings are cached as JSON under the panel name, with a fence range of
            // 50. They are read through Phone.OnUi, like other preference reads in these tests.
            Assert.Contains("\"fenceRange\":50", Phone.OnUi(() => Xamarin.Essentials.Preferences.Get("OH-MAIN", "")));
        }

        [Fact]
        public void GateAnswersOpenWithoutAFenceAndRefuseStrangersAndResidentsWithoutAppAccess()
        {
            LoggedIn("0821111111", "111111");
            Tap("tile2: scan.png");
            Assert.Contains("Torch: flashlight.png", Tap("Torch"));
            // The first open call fails, so the alert shows and the log stays empty. Only after
            // the route answers again and the alert is dismissed does the log hold exactly one
            // opening.
            Fails("GET", "/api2/access/access/");
            Do("scan " + SideGate);
            WaitFor("ALERT Gate panel failed to open");
            Mended();
            Tap("Okay");
            WaitFor("== HomePage");
            Assert.Equal(new[] { "OH-SIDE lane 2 opened for 0821111111" }, Portal.GateLog);

            // The second resident has no profile for the side gate, and the third resident's
            // main-gate panel refuses app access. Neither adds to the gate log, so it still holds
            // the first opening only.
            LoggedIn("0822222222", "222222");
            Tap("tile2: scan.png");
            Do("scan " + SideGate);
            WaitFor("ALERT No Profile Found");

            LoggedIn("0823333333", "333333");
            Tap("tile2: scan.png");
            Do("scan {\"type\":\"access\",\"panel\":\"AP-MAIN\",\"lane\":\"1\"}");
            WaitFor("ALERT App Access Not Allowed");
            Assert.Single(Portal.GateLog);
        }

        /// <summary>
        /// Runs under en-US. The panic text, the fault mail and the stored stand location must each
        /// carry the fix moved in by gps as -25.75,28.19: a dot for decimals and a comma between
        /// latitude and longitude.
        /// </summary>
        [Fact]
        public void CoordinatesKeepTheirSeparatorOnAPhoneWithDecimalPoints()
        {
            var settings = global::Phone.PhoneSettings.Load(null);
            settings.Culture = "en-US";
            LoggedIn("0821111111", "111111", settings: settings);
            Tap("tile2: scan.png");
            Do("scan " + MainGate);
            WaitFor("474 Meters away.");
            Do("gps -25.7500 28.1900");
            WaitFor("== HomePage");
            Assert.Single(Portal.GateLog);

            Tap("tile5: panic.png");
            Tap("PanicButton");
            WaitFor("ALERT Panic Has Been Sent !!!");
            Assert.Contains(Portal.Outbox, m => m.EndsWith("https://maps.google.com/maps?q=-25.75,28.19"));
            Tap("okay");

            // Waits until the panic page's work is done before starting Shell navigation on the UI
            // thread, so the fault page opens from a settled state.
            Phone.WaitIdle();
            Phone.OnUi(() => Xamarin.Forms.Shell.Current.GoToAsync("LogEstateFaults"));
            WaitFor("items: Street light");
            Do($"pick {N("Select an issue")} Pothole");
            Tap("Submit Fault");
            Assert.Contains("https://maps.google.com/maps?q=-25.75,28.19", Phone.DeviceLog.Single(l => l.StartsWith("mail:")));

            Tap("homewhite.png");
            Tap("Slider");
            Tap("menu My Profile");
            Tap("Set stand location");
            Tap("Okay");
            WaitFor("Location Set");
            Tap("Okay");
            Assert.Equal("https://maps.google.com/maps?q=-25.75,28.19", Phone.OnUi(() => Xamarin.Essentials.Preferences.Get("StandLocation", "")));
        }

        /// <summary>
        /// Submitting with no category alerts first. With a category, a comment and a camera photo,
        /// one mail goes to the estate manager. Its subject is the category and its body holds the
        /// comment and the default fix's maps link. The attachment is named IMG_ followed by two
        /// digit groups and .png.
        /// </summary>
        [Fact]
        public void FaultIsMailedToTheEstateWithCategoryCommentLocationAndPhoto()
        {
            LoggedInWithMetadata("0821111111", "111111");
            Phone.OnUi(() => Xamarin.Forms.Shell.Current.GoToAsync("LogEstateFaults"));
            WaitFor("items: Street light | Pothole | Water leak");
            Assert.Contains("ALERT Please Select A Fault.", Tap("Submit Fault"));
            Tap("Okay");
            Do($"pick {N("Select an issue")} Pothole");
            Type("comments", "Deep hole at the gate");
            Tap("CameraButton");
            Tap("Submit Fault");
            var mail = Phone.DeviceLog.Single(l => l.StartsWith("mail:"));
            Assert.Contains("to manager@oakhill.example | subject Pothole", mail);
            Assert.Contains("Deep hole at the gate", mail);
            Assert.Contains("https://maps.google.com/maps?q=-25.7461,28.1881", mail);
            Assert.Matches(@"attached \[IMG_\d+_\d+\.png\]", mail);
        }

        /// <summary>
        /// With no estate fault categories, the eight built-in defaults are listed. A resident with
        /// several estates must also pick an estate before a fault is accepted.
        /// </summary>
        [Fact]
        public void FaultCategoriesFallBackToTheDefaultsAndSeveralEstatesNeedAChoice()
        {
            LoggedIn("0822222222", "222222");
            var page = Tap("tile3: issues.png");
            Assert.Contains("items: Plumbing Issue | Electrical fault | Fibre Related Issue | Foliage/Overgrowth Report | Parking Violation | Facility Query | General Query | Other", page);

            LoggedIn("0823333333", "333333");
            Tap("tile3: issues.png");
            Do($"pick {N("Select an issue")} Other");
            Assert.Contains("ALERT Select Estate.", Tap("Submit Fault"));
        }

        /// <summary>
        /// Contact values of a single character are left off the cards, so no "CELL: -" line
        /// appears. Tapping a number hands it to the dialer, tapping an address composes a mail to
        /// it, and the header image leads home.
        /// </summary>
        [Fact]
        public void EstateContactsDialMailAndHideOneCharacterValues()
        {
            LoggedInWithMetadata("0821111111", "111111");
            Phone.OnUi(() => Xamarin.Forms.Shell.Current.GoToAsync("EstateContacts"));
            var cards = WaitFor("Security: Gate Security");
            Assert.Contains("Estate manager: Maria Naidoo", cards);
            Assert.DoesNotContain("CELL: -", cards);
            Tap("CELL: 0831230000");
            Tap("EMAIL: manager@oakhill.example");
            Assert.Contains("dialer: 0831230000", Phone.DeviceLog);
            Assert.Contains(Phone.DeviceLog, l => l.StartsWith("mail: to manager@oakhill.example"));
            Assert.Contains("== HomePage", Tap("HeaderImage"));
        }

        /// <summary>
        /// A sent panic puts one text per contact in the outbox. That text holds the resident's
        /// name, the number and the default fix's maps link. When the send fails, the alert leaves
        /// the panic button enabled. After a successful cancel, Portal.Panics is empty.
        /// </summary>
        [Fact]
        public void PanicIsSentToTheContactsAndCancelled()
        {
            LoggedIn("0821111111", "111111");
            var panic = Tap("tile5: panic.png");
            Assert.Contains("Sam Mokoena", panic);
            Tap("PanicButton");
            WaitFor("ALERT Panic Has Been Sent !!!");
            Assert.Contains("to 0835550001: PANIC from Thandi Mokoena (0821111111): https://maps.google.com/maps?q=-25.7461,28.1881", Portal.Outbox);
            Assert.Contains("== HomePage", Tap("okay"));
            Tap("tile5: panic.png");
            Fails("POST", "/api2/access/sos/");
            Tap("PanicButton");
            WaitFor("ALERT The Panic Message has failed to send !!!");
            Assert.DoesNotContain("PanicButton: panicbutton.png (disabled)", Tap("okay"));
            Mended();
            Tap("Cancel panic");
            WaitFor("ALERT Panic Canceled");
            Assert.Empty(Portal.Panics);
        }

        /// <summary>
        /// A resident with no contacts gets an alert and a disabled panic button. The rest of the
        /// test covers adding, updating and removing contacts, how the slots fill, and a failing
        /// delete.
        /// </summary>
        [Fact]
        public void PanicContactsAreAddedUpdatedAndRemovedAndNoneLeavesTheButtonOff()
        {
            LoggedIn("0822222222", "222222");
            Assert.Contains("ALERT No Contacts Found", Tap("tile5: panic.png"));
            Tap("Okay");
            Assert.Contains("PanicButton: panicbutton.png (disabled)", Phone.Screen);
            Tap("Edit panic contacts");
            Type("name1", "Karel");
            Type("number1", "0836660001");
            Type("email1", "karel@mail.example");
            Tap("Add1");
            WaitFor("ALERT Add Contact");
            Tap("Okay");
            Type("number1", "0836660009");
            Tap("Add1");
            Tap("Okay");
            // Adding again in the same slot with a new number updates the one portal record
            // instead of adding a second one.
            Assert.Equal("0836660009", Portal.Data.panicContacts.Single(c => c.username == "0822222222").mobile);
            Tap("Remove1");
            // Waits for the delete call to finish before the portal data is checked, since the
            // removal's alert is dismissed only afterwards.
            Phone.WaitIdle();
            Assert.DoesNotContain(Portal.Data.panicContacts, c => c.username == "0822222222");
            Tap("Okay");
            Type("name2", "Lindi");
            Type("number2", "0837770002");
            Tap("Add2");
            WaitFor("ALERT Add Contact");
            Tap("Okay");
            // A contact added in slot 2 while slot 1 is empty comes back in slot 1 when the list
            // reloads, so slots fill from the top.
            var slots = WaitFor("entry number1: 0837770002");
            Assert.DoesNotContain("entry number2: 0837770002", slots);
            // When the delete route fails, the alert reports the failure and the portal keeps the
            // contact.
            Fails("DELETE", "/api2/access/contact/");
            Tap("Remove1");
            Assert.Contains("Failed", WaitFor("ALERT Delete"));
            Assert.Single(Portal.Data.panicContacts, c => c.username == "0822222222");
        }
    }
}
