/*
 * Covers the notification list, newsletters, the Info page, the barcode scanner view and the PDF
 * viewer. Notification read flags are kept in Portal.Data.notifications as the strings 0 and 1,
 * and the tests check them after each select, swipe or delete-all. PDF content is checked through
 * the viewer's "page 1:" screen line. One test builds its own PDF with PdfPig so the viewer can be
 * tested on a saved file.
 */
using System.IO;
using System.Linq;
using IxviNor.Settings;
using Plugin.BarcodeScanner;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace IxviNor.Tests
{
    public class NoticesInfoAndViewersTests : Harness
    {
        [Fact]
        public void UnreadNotificationsAreListedAndMarkedReadBySelectionOrSwipe()
        {
            LoggedInWithMetadata("0821111111", "111111");
            var list = Tap("tile1:");
            WaitFor("Refuse collection moves to Tuesday.");
            list = Phone.Screen;
            Assert.Contains("2026 Dec 12 Saturday", list);
            Assert.DoesNotContain("Welcome to Oak Hill.", list);
            Tap("label Read the new rules");
            Assert.Contains("browser: https://files.example/oakhill/rules.pdf", Phone.DeviceLog);
            Tap("checkbox");
            Tap("DeleteButton");
            WaitFor("Read the new rules");
            Assert.Equal("1", Portal.Data.notifications.Single(n => n.id == "N3").read);
            Assert.DoesNotContain("Refuse collection", Phone.Screen);
            Tap("swipe Delete");
            Assert.Equal("1", Portal.Data.notifications.Single(n => n.id == "N2").read);
            Assert.DoesNotContain("Read the new rules", Phone.Screen);
            Assert.Equal("0", Portal.Data.notifications.Single(n => n.id == "N1").read);
        }

        [Fact]
        public void SwipedNotificationsLeaveInAnyOrderAndStayGone()
        {
            LoggedInWithMetadata("0821111111", "111111");
            Tap("tile1:");
            WaitFor("Refuse collection moves to Tuesday.");
            // Swipe rereads the screen on each call, so the row index counts only the rows still
            // shown. With four rows a b c d, Swipe(0) removes a, Swipe(1) removes c, and Swipe(0)
            // removes b, which leaves d.
            void Swipe(int row) => Do("tap " + Number(Phone.Screen.Split('\n').Where(l => l.Contains("swipe Delete")).ElementAt(row)));
            var rows = Phone.Screen.Split('\n').Where(l => l.Contains("checkbox")).Count();
            Assert.Equal(3, rows);
            Swipe(0);
            Tap("checkbox");
            Tap("DeleteButton");
            Phone.WaitIdle();
            Assert.Equal(1, Phone.Screen.Split('\n').Count(l => l.Contains("checkbox")));
            // Resets every read flag in the portal data directly, so reopening the page lists all
            // four notifications, the welcome one included.
            Portal.Data.notifications.ForEach(n => n.read = "0");
            Tap("homewhite.png");
            Tap("tile1:");
            WaitFor("Welcome to Oak Hill.");
            Swipe(0);
            Swipe(1);
            Swipe(0);
            Phone.WaitIdle();
            Assert.Equal(1, Phone.Screen.Split('\n').Count(l => l.Contains("checkbox")));
            Assert.Single(Portal.Data.notifications, n => n.read == "0");
        }

        [Fact]
        public void NotificationSettingsRefreshAndDeleteAllOnlyWhenConfirmed()
        {
            LoggedInWithMetadata("0821111111", "111111");
            Tap("tile1:");
            WaitFor("Refuse collection");
            Tap("settingswhite.png");
            Assert.Contains("Refuse collection", Tap("Refresh Notifications"));
            Tap("settingswhite.png");
            Tap("Delete all notifications?");
            Tap("CANCEL");
            Assert.All(Portal.Data.notifications.Where(n => n.id != "N4"), n => Assert.Equal("0", n.read));
            Fails("DELETE", "/api2/access/notifications/");
            Tap("Delete all notifications?");
            Tap("DELETE ALL NOTIFICATIONS?");
            WaitFor("The notifications could not be deleted");
            Tap("Okay");
            Mended();
            Tap("Delete all notifications?");
            Tap("DELETE ALL NOTIFICATIONS?");
            WaitFor("All notifications deleted.");
            Tap("Okay");
            Assert.All(Portal.Data.notifications, n => Assert.Equal("1", n.read));
            Assert.DoesNotContain("Refuse collection", WaitFor("== CourtesyNotfications"));
        }

        [Fact]
        public void NewslettersListNewestFirstAndOpenTheirPdf()
        {
            // An early last-checked value puts the dot on the newsletters tile. Opening the list
            // sets NewNewsLetter to false. Items come newest first. An item without a PDF stays on
            // the News page, while one with a PDF opens the viewer with its page text.
            var old = new System.DateTime(2026, 1, 1).ToBinary();
            LoggedInWithMetadata("0821111111", "111111", $",\"LastCheckedDate\":\"{old}\"");
            var news = Tap("tile2: newsletterswithdot.png");
            news = WaitFor("item:");
            var items = news.Split('\n').Where(l => l.Contains("] item:")).ToList();
            Assert.Equal(3, items.Count);
            Assert.Contains("2026-12-01 | December at Oak Hill | PDF", items[0]);
            Assert.Contains("2026-10-01 | Water outage notice", items[2]);
            Assert.DoesNotContain("PDF", items[2]);
            Assert.False(Phone.OnUi(() => Preferences.Get("NewNewsLetter", true)));
            Tap("Water outage notice");
            Assert.Contains("== News", Phone.Screen);
            Tap("December at Oak Hill");
            Assert.Contains("page 1: December at Oak HillHoliday gate hours.", WaitFor("page 1:"));
            Assert.DoesNotContain("(busy)", Phone.Screen);
            Assert.Contains("Syncfusion trial", Phone.Screen);
            Do("back");
            Tap("homewhite.png");
            Tap("tile5: app manual.png");
            Assert.Contains("IxviNor app manual", WaitFor("page 1:"));
        }

        [Fact]
        public void InfoItemsOpenThePdfViewerOrTheBrowserAndTheManual()
        {
            // The second login reuses the first session's data folder before the Info page is
            // opened.
            LoggedIn("0823333333", "333333");
            Phone.WaitIdle();
            Phone.Dispose();
            LoggedIn("0823333333", "333333", Phone.DataFolder);
            Phone.OnUi(() => Shell.Current.GoToAsync("Info"));
            var info = WaitFor("Estate website");
            Assert.Contains("Bluegum rules", info);
            Tap("Estate website");
            Assert.Contains("browser: https://oakhill.example/", Phone.DeviceLog);
            Tap("Bluegum rules");
            Assert.Contains("Bluegum Close rules", WaitFor("page 1:"));
            Do("back");
            Tap("App Manual");
            Assert.Contains("IxviNor app manual", WaitFor("page 1:"));
        }

        [Fact]
        public void ScannerPluginShowsItsTextsAndCancelClosesIt()
        {
            LoggedIn("0821111111", "111111");
            var view = Phone.OnUi(() =>
            {
                var page = new BarcodeScannerMobileView();
                Shell.Current.Navigation.PushModalAsync(page);
                return page;
            });
            var screen = WaitFor("== BarcodeScannerMobileView");
            Assert.Contains("Scan Code", screen);
            Assert.Contains("Align the barcode within the frame to scan", screen);
            Assert.Contains("scanner: analysing, torch off", screen);
            Assert.Contains("torch on", Tap("Flash"));
            // The lambda returns 0 so that it fits the Func form that Phone.OnUi takes.
            Phone.OnUi(() => { view.FindByName<BarcodeScannerMobile>("BarcodeScanner").Options = new MobileBarcodeScanningOptions(); return 0; });
            Assert.Contains("scanner: analysing", Phone.Screen);
            Tap("Cancel");
            WaitFor("== HomePage");
        }

        [Fact]
        public void SavedPdfIsShownWithItsNameAndTheBackTapReturns()
        {
            LoggedIn("0821111111", "111111");
            // Builds a one-page A4 PDF with the text Gate note in 12-point Helvetica and saves it
            // in the phone's data folder. The viewer must show the file's path and that text, and
            // its Back label returns home.
            var pdf = Path.Combine(Phone.DataFolder, "note.pdf");
            var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
            var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
            builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Gate note", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
            File.WriteAllBytes(pdf, builder.Build());
            Phone.OnUi(() => Shell.Current.Navigation.PushAsync(new SolneTroPDFViewer(pdf)));
            var screen = WaitFor("== SolneTroPDFViewer");
            Assert.Contains(pdf, screen);
            Assert.Contains("page 1: Gate note", screen);
            Assert.Contains("== HomePage", Tap("label Back"));
        }
    }
}
