/*
 * Checks the home page tiles, dark mode, the new-item dots on tiles, the stand-location prompt at
 * login, and the entry, exit and My Access Codes pages. Results are compared with the fake
 * portal's Codes list and the device log. Preferences are read through Pref, which runs the read
 * on the phone's UI thread. FolderExtensions.Also lets a test write a preferences file into a
 * freshly registered data folder before Start launches the app, so login begins from a known saved
 * state.
 */
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace IxviNor.Tests
{
    public class HomeAndCodesTests : Harness
    {
        /// <summary>
        /// Runs the read through Phone.OnUi, which takes a Func&lt;T&gt;, and returns its value to
        /// the test.
        /// </summary>
        T Pref<T>(Func<T> read) => Phone.OnUi(read);

        /// <summary>
        /// A resident whose estate has a layout gets its five tiles, each with the page it routes
        /// to. The logo opens the estate website in the browser.
        /// </summary>
        [Fact]
        public void HomeTilesFollowTheEstateLayoutAndKeepTheDarkMode()
        {
            var home = LoggedInWithMetadata("0821111111", "111111");
            Assert.Contains("tile1: notifications.png -> CourtesyNotfications", home);
            Assert.Contains("tile2: newslettershome.png -> News", home);
            Assert.Contains("tile3: currentaccesscodes.png -> MyAccessCodes", home);
            Assert.Contains("tile4: myprofile.png -> MyProfile", home);
            Assert.Contains("tile5: app manual.png -> MainPage", home);
            Assert.Contains("Version 1.0.0", home);
            Tap("MainLogo");
            Assert.Contains("browser: https://oakhill.example/", Phone.DeviceLog);
            Assert.Contains("DarkMode: on", Tap("DarkMode"));
            // Disposing the phone and logging in again with the same DataFolder proves the
            // dark-mode choice was saved in that folder, not just held in memory.
            Phone.Dispose();
            Assert.Contains("DarkMode: on", LoggedIn("0821111111", "111111", Phone.DataFolder));
        }

        /// <summary>
        /// With no estate layout, the six default tiles are shown, and the logo opens the app
        /// manual in the PDF viewer instead of a website.
        /// </summary>
        [Fact]
        public void HomeWithoutALayoutShowsTheSixDefaultsAndTheLogoOpensTheManual()
        {
            var home = LoggedIn("0822222222", "222222");
            foreach (var tile in new[] { "tile0: entry.png", "tile1: exit.png", "tile2: scan.png", "tile3: issues.png", "tile4: estatecont.png", "tile5: panic.png" })
                Assert.Contains(tile, home);
            Tap("MainLogo");
            Assert.Contains("page 1: IxviNor app manual", WaitFor("pdf viewer"));
        }

        [Fact]
        public void NewerNotificationsAndNewslettersPutTheDotOnTheirTiles()
        {
            // The last-checked values are in DateTime.ToBinary form, the form
            // Preferences.Set(DateTime) writes, and are appended as an extra JSON fragment after a
            // leading comma. An early value makes the portal's items newer, so both tiles switch
            // to their dotted icons.
            var old = new DateTime(2026, 1, 1).ToBinary();
            LoggedInWithMetadata("0821111111", "111111", $",\"LastCheckedDateNotif\":\"{old}\",\"LastCheckedDate\":\"{old}\"");
            WaitFor("tile1: courtesy.png");
            WaitFor("tile2: newsletterswithdot.png");
        }

        [Fact]
        public void StandLocationPromptSavesTheGpsLinkOrDoNotRemind()
        {
            // The first resident logs in with biometrics off and accepts the prompt, and the
            // default fix's maps link is stored. The second declines twice, which stores the value
            // DNR instead.
            Start(Registered("0821111111", ",\"UseBiometrics\":\"False\"").Also(f => System.IO.File.WriteAllText(f + "/preferences.json", "{\"UserName\":\"0821111111\",\"SignUpCompleted\":\"True\",\"UseBiometrics\":\"False\"}")));
            Type("EnteredPassword", "111111");
            Tap("LOGIN");
            Tap("Yes Please");
            Tap("Okay");
            Tap("Okay");
            Tap("Okay");
            Assert.Equal("https://maps.google.com/maps?q=-25.7461,28.1881", Pref(() => Preferences.Get("StandLocation", "")));

            Start(Registered("0822222222").Also(f => System.IO.File.WriteAllText(f + "/preferences.json", "{\"UserName\":\"0822222222\",\"SignUpCompleted\":\"True\",\"UseBiometrics\":\"False\"}")));
            Type("EnteredPassword", "222222");
            Tap("LOGIN");
            Tap("No Thank You");
            Tap("No Thank You");
            Assert.Equal("DNR", Pref(() => Preferences.Get("StandLocation", "")));
        }

        [Fact]
        public void EntryCodeForAChosenDayIsGeneratedSharedAndRevoked()
        {
            LoggedIn("0821111111", "111111");
            // Setting null removes the key, so the code page starts with no stand location. With
            // no code, sharing, sharing with location and revoking all alert No Code. Setting a
            // location in between shows that the missing code is reported before any location
            // check.
            Phone.OnUi(() => { Preferences.Set("StandLocation", (string)null); return 0; });
            Phone.OnUi(() => Shell.Current.GoToAsync("CodeDisplay"));
            Assert.Contains("ALERT No Code", Tap("Share access code"));
            Tap("Okay");
            Preferences.Set("StandLocation", "https://maps.google.com/maps?q=-25.7461,28.1881");
            Assert.Contains("ALERT No Code", Tap("Share code with stand location"));
            Tap("Okay");
            Preferences.Set("StandLocation", (string)null);
            Tap("Revoke code");
            Assert.Contains("ALERT No Code", Tap("YES! CANCEL THE CODE."));
            Tap("Okay");
            Tap("homewhite.png");
            var page = Tap("tile0: entry.png");
            Assert.Contains("== EntryExitCodePage", page);
            // Picking a date three days back leaves the button on today, so past days are not
            // accepted. Tomorrow is then picked.
            Tap("DateButton");
            var tomorrow = DateTime.Today.AddDays(1);
            Do($"date {DateTime.Today.AddDays(-3):yyyy-MM-dd}");
            Assert.Contains($"DateButton: {DateTime.Today:yyyy MMM dd dddd}", Phone.Screen);
            Tap("DateButton");
            Do($"date {tomorrow:yyyy-MM-dd}");
            // One add tap takes the count from 1 to 2. The portal code then records 2 entries and
            // tomorrow in yyyy-MM-dd form, and the screen shows the code and the date.
            Assert.Contains("valid for 2 entries & exits", Tap("add.png"));
            var shown = Tap("GENERATE ACCESS CODE");
            var code = Portal.Codes.Single();
            Assert.Equal((2, tomorrow.ToString("yyyy-MM-dd")), (code.entriesrequested, code.@for));
            Assert.Contains(code.authcode, shown);
            Assert.Contains($"Valid for {tomorrow:yyyy/MM/dd}", shown);
            Tap("Share access code");
            Assert.Contains(Phone.DeviceLog, l => l.StartsWith("share: SolneTro Access Code: Your Oak Hill Estate access code is " + code.authcode));
            // With no stand location saved, sharing with location alerts Location not found.
            // Declining the revoke keeps the code and confirming it cancels the code. The closing
            // offer then leads to the estate contacts.
            Assert.Contains("ALERT Location not found", Tap("Share code with stand location"));
            Tap("Okay");
            Tap("Revoke code");
            Tap("DO NOT CANCEL CODE!");
            Assert.False(Portal.Codes.Single().cancelled);
            Tap("Revoke code");
            Tap("YES! CANCEL THE CODE.");
            Assert.True(Portal.Codes.Single().cancelled);
            Assert.Contains("== EstateContacts", Tap("Yes Please."));
        }

        /// <summary>
        /// Subtracting at 1 stays at 1. Then 99 add taps would reach 100 without a cap, so the
        /// expected 99 shows that the count stops at 99.
        /// </summary>
        [Fact]
        public void CodeCountStaysWithinOneAndNinetyNine()
        {
            LoggedIn("0821111111", "111111");
            Tap("tile0: entry.png");
            Assert.Contains("valid for 1 entry & exit", Tap("subtract.png"));
            for (int i = 0; i < 99; i++)
                Do("tap " + N("add.png"));
            var screen = Phone.Screen;
            Assert.Contains("valid for 99 entries & exits", screen);
            // The counter shows 99 on a line of its own. Carriage returns are removed so the check
            // holds for either line ending.
            Assert.Contains("\n  99\n", screen.Replace("\r", ""));
        }

        /// <summary>
        /// Three codes in a day go through. The fourth attempt alerts that the limit is exceeded
        /// and offers the estate contacts page.
        /// </summary>
        [Fact]
        public void TheDailyCodeLimitOffersTheEstateContacts()
        {
            LoggedIn("0821111111", "111111");
            for (int i = 0; i < 3; i++)
            {
                Tap("tile0: entry.png");
                Tap("GENERATE ACCESS CODE");
                Tap("homewhite.png");
            }
            Tap("tile0: entry.png");
            Assert.Contains("ALERT Code Limit exceeded!", Tap("GENERATE ACCESS CODE"));
            Assert.Contains("== EstateContacts", Tap("Yes Please."));
        }

        /// <summary>
        /// A resident with six estates gets a search list. The lower-case search ce still finds
        /// Cedar Lakes, so matching ignores case. A search with no match empties the list, and
        /// clearing the search brings the estates back. The chosen estate's id (EG1) goes with the
        /// generated code.
        /// </summary>
        [Fact]
        public void SeveralEstatesAreChosenByNameAndCodeTypesByButton()
        {
            LoggedIn("0823333333", "333333");
            var list = Tap("tile0: entry.png");
            Assert.Contains("search:", list);
            Assert.Equal(6, list.Split('\n').Count(l => l.Contains("] item:")));
            var found = Type("search", "ce");
            Assert.Equal(new[] { "Cedar Lakes" }, found.Split('\n').Where(l => l.Contains("] item:")).Select(l => l.Split("item: ")[1].Trim()));
            Assert.DoesNotContain("] item:", Type("search", "zz"));
            Type("search", "");
            Tap("item: Elm Grove");
            Tap("GENERATE ACCESS CODE");
            Assert.Equal("EG1", Portal.Codes.Single().estate);

            // A resident with one estate picks a code type by button instead. The code is still
            // filed under that estate's id, SR2.
            LoggedIn("0822222222", "222222");
            var types = Tap("tile0: entry.png");
            Assert.Contains("button: Visitor", types);
            Tap("button: Contractor");
            Tap("GENERATE ACCESS CODE");
            Assert.Equal("SR2", Portal.Codes.Last().estate);
        }

        /// <summary>
        /// The exit tile asks the portal for an exit code at once and shows it. Its shared text
        /// names it an exit code. Navigating to the page again asks for a fresh exit code, which
        /// appears once the phone is idle.
        /// </summary>
        [Fact]
        public void ExitCodeIsAskedForOneExitAndShared()
        {
            LoggedIn("0821111111", "111111");
            var shown = Tap("tile1: exit.png");
            var code = Portal.Codes.Single();
            Assert.True(code.exitCode);
            Assert.Contains(code.authcode, shown);
            Tap("Share exit code");
            Assert.Contains(Phone.DeviceLog, l => l.Contains("exit code is " + code.authcode));
            Tap("Revoke code");
            Tap("YES! CANCEL THE CODE.");
            Assert.True(Portal.Codes.Single().cancelled);
            Tap("No Thanks.");

            Phone.OnUi(() => Shell.Current.GoToAsync("ExitCodePage"));
            WaitFor("== ExitCodePage");
            Phone.WaitIdle();
            WaitFor(Portal.Codes.Last().authcode);
            Assert.True(Portal.Codes.Last().exitCode);
        }

        /// <summary>
        /// The live code is listed with its two remaining entries and can be shared. Answering NO
        /// to the revoke keeps it. YES cancels it in the portal and removes it from the list.
        /// </summary>
        [Fact]
        public void MyAccessCodesListsLiveCodesAndRevokesThem()
        {
            LoggedIn("0821111111", "111111");
            Tap("tile0: entry.png");
            Tap("add.png");
            Tap("GENERATE ACCESS CODE");
            Tap("homewhite.png");
            Tap("Slider");
            var codes = Tap("menu Access Codes");
            var code = Portal.Codes.Single();
            Assert.Contains("Access Code: " + code.authcode, codes);
            Assert.Contains("2 Entries left", codes);
            Tap("button: Share");
            Assert.Contains(Phone.DeviceLog, l => l.Contains(code.authcode));
            Tap("button: Revoke");
            Tap("NO");
            Assert.False(Portal.Codes.Single().cancelled);
            Tap("button: Revoke");
            Assert.DoesNotContain("Access Code:", Tap("YES"));
            Assert.True(Portal.Codes.Single().cancelled);
        }
    }

    static class FolderExtensions
    {
        /// <summary>
        /// Runs the action on the folder and hands back the same folder, so a file can be written
        /// into it inside the Start call.
        /// </summary>
        public static string Also(this string folder, Action<string> action)
        {
            action(folder);
            return folder;
        }
    }
}
