/*
 * Runs the app's home screen: six image tiles whose icons and tap actions come from per-estate
 * layout JSON cached in Preferences, a dark or light colour scheme, and handlers that send taps to
 * Shell pages, several of them after permission checks. The constructor starts a background
 * polling loop, runs any one-shot flyout action in Loadset, wires the tiles in SetTheme and
 * applies the saved scheme. It may then open the scanner flow or ask for a stand location.
 * SetTheme sets CheckNotfi, which decides whether the poller makes network calls. When the poller
 * finds something newer, it sets a Preferences flag and re-runs SetTheme on the UI thread, so a
 * tile shows its marker icon. Other pages get their inputs through Preferences keys written here
 * before navigation, such as "IsExit", "NewsletterURL" and "StandLocation".
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Newtonsoft.Json;
using Xamarin.Essentials;
using System.Net.Http;
using GoogleVisionBarCodeScanner;


namespace IxviNor.Views
{
    public partial class HomePage : ContentPage
    {
        /// <summary>
        /// Tap counter shared by Panic_Clicked and BarcodeScan_Clicked. Each handler adds one on
        /// entry and sets it back to 0 right after its location permission request, and also when
        /// it hits 2. So it reaches 2, and shows the reminder, only when a second tap arrives while
        /// an earlier run is still awaiting before that reset.
        /// </summary>
        int locationclick;
        /// <summary>
        /// True when the last SetTheme run placed a notifications or newsletters tile. SetTheme
        /// writes it on the UI thread, and the background loop reads it on every pass, making
        /// requests only while it is true. Its default of false keeps the loop idle until SetTheme
        /// first runs.
        /// </summary>
        bool CheckNotfi;
        /// <summary>
        /// One entry of the "appLayout" array in the cached metadata. Its position in the array
        /// picks the tile: index 0 drives tile0, and so on up to index 5 for tile5.
        /// </summary>
        public class EstateappLayout
        {
            public string visible { get; set; }
            /// <summary>
            /// The value SetTheme switches on. The recognised names are access_code, exit_code,
            /// scan, estate_issues, estate_contacts, panic_button, home_page, my_profile,
            /// active_codes, notifications, newsletters and app_manual. A null value makes the
            /// Equals call in SetTheme throw.
            /// </summary>
            public string tileName { get; set; }

        }
        /// <summary>
        /// Target type for the metadata JSON that SetTheme deserializes. Logo_Clicked reads the
        /// same JSON string again as HomeButtonURL, and each type picks out only the members it
        /// declares.
        /// </summary>
        public class MetaDataStructer
        {
            /// <summary>
            /// Must hold at least six entries when present, because SetTheme indexes 0 to 5
            /// directly. Entries beyond the sixth are never read.
            /// </summary>
            public List<EstateappLayout> appLayout { get; set; }
            public string error { get; set; }
        }

        /// <summary>
        /// One estate entry from the "EstateList" preference JSON. The poller puts id into the
        /// newsletter request path and compares name with the next entry to skip repeated estates.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            public string keyword { get; set; }
            public string name { get; set; }
            public string description { get; set; }

        }

        /// <summary>
        /// One newsletter record from the newsletters endpoint. Only the date of the first element
        /// is read here, parsed with DateTime.Parse under the current culture.
        /// </summary>
        public class NewslettersData
        {
            public string date { get; set; }
            public string title { get; set; }
            public string PDF { get; set; }

        }

        /// <summary>
        /// One notification record from the notifications endpoint. The poller reads only the
        /// datetimestamp of the first element, parsed with DateTime.Parse.
        /// </summary>
        public class MyArrayNotfi
        {
            public string id { get; set; }
            public string datetimestamp { get; set; }
            public string from { get; set; }
            public string message { get; set; }
            public string read { get; set; }
            public string formatteddate { get; set; }

        }
        /// <summary>
        /// One logo action from the "HomePageLogoClicked" metadata array. Type decides which other
        /// member Logo_Clicked uses: "URL" opens URL, and "PDF" stores PDF under "NewsletterURL".
        /// </summary>
        public class HomePageClickedInfo
        {
            public string Type { get; set; }
            public string URL { get; set; }
            public string PDF { get; set; }

        }
        /// <summary>
        /// A second view of the same cached metadata JSON, read only for the logo action. Json.NET
        /// skips members such as appLayout that this type does not declare.
        /// </summary>
        public class HomeButtonURL
        {
            public List<HomePageClickedInfo> HomePageLogoClicked { get; set; }
        }

        /// <summary>
        /// The order of steps matters. InitializeComponent creates the named controls every later
        /// step touches, and SetTheme wires the tile handlers before any tap can reach them. The
        /// two prompts at the end start only after the page has been fully set up.
        /// </summary>
        public HomePage()
        {
           // Creates the tiles, labels, switch, activity indicator and logo referenced by name
           // below. Touching any of them before this call would hit null fields.
           InitializeComponent();
            // The poller is started before SetTheme sets CheckNotfi, so its first pass may only
            // idle.
            Task.Run(async () => await GetNewNewsNotfis());
            // Loadset has no await, so it finishes here. A handler it triggers runs up to its own
            // first await, and then control comes back to this constructor.
            Loadset();
            // Wires all six tiles from the cached layout. It also sets CheckNotfi, which the
            // poller started above keeps testing until it turns true.
            SetTheme();
            // "Null" is a literal sentinel meaning no location has been saved, which triggers the
            // prompt below. "DNR" suppresses that prompt.
            string standlocation = Preferences.Get("StandLocation", "Null");

            // Only iOS enlarges the activity indicator, to 2.9 times its size. Other platforms
            // keep the size given in the layout.
            if (Device.RuntimePlatform == Device.iOS)
            {
                loading.Scale = 2.9;
            }
            // This page only reads the flag and never clears it, so the scanner flow starts on
            // every construction while the flag stays true.
            bool OpenScannerPageRem = Preferences.Get("OpenScannerPageRem", false);
            homepage.On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            

            // A missing key reads as false, which means the light scheme.
            bool darkmode = Preferences.Get("DarkMode", false);
            // VersionTracking reports the installed app's version string, which VersionLabel shows
            // after the word "Version".
            string version = VersionTracking.CurrentVersion;

            VersionLabel.Text = "Version " + version;
            // Exactly one of the two scheme methods runs, so every tile, both labels and the Shell
            // flyout get colours at startup. Turning the switch on here keeps it in step with the
            // saved choice.
            if(darkmode == true)
            {
                DarkMode.IsToggled = true;
                DarkModeChange();
            }
            else
            {
                LightModeChange();
            }

            // If the scanner reminder is set, the scanner flow runs in place of the stand location
            // prompt on this launch.
            if (OpenScannerPageRem == true)
            {
                // The handler never reads sender or e, so nulls are acceptable. It is async void
                // and not awaited, so the constructor returns while its permission requests are
                // still pending.
                BarcodeScan_Clicked(null, null);
            }
            else if (standlocation.Equals("Null"))
            {
                // Also async void and not awaited, so its dialogs appear after the constructor has
                // returned. It is reached only when the key was never written: "DNR" or a saved
                // link both skip it.
                GetStandLocation();
            }
        }

        /// <summary>
        /// Although marked async, it contains no await, so it runs start to finish on the caller's
        /// thread. Every handler it calls ignores its sender, which is why null can be passed.
        /// LoadPage_Clicked could not be called this way, because it reads StyleId from sender.
        /// </summary>
        private async void Loadset()
        {
           // The flyout stores which action to run as a number from 1 to 6. It is consumed and
           // reset to 0 on the next non-first load, so it fires only once.
           int flyout = Preferences.Get("FlyOutTrigger", 0);
            // On the very first load, only the flag is cleared and any pending flyout action is
            // ignored.
            if (Preferences.Get("FirstLoad",true) != true)
            {
                // Cleared before the action runs, so if the action navigates away and the page is
                // built again, the same action is not repeated. For example, a stored 4 on a later
                // load is reset to 0 and LogEstateFaults_Clicked runs, while 0 or any value above
                // 6 runs nothing.
                Preferences.Set("FlyOutTrigger", 0);
                // Values 1 to 6 map in order to entry code, exit code, scan, estate faults,
                // contacts and panic. This is the same handler order the default tile wiring uses.
                if(flyout == 1)
                {
                    EntryCode_Clicked(null, null);
                }
                else if(flyout == 2)
                {
                    ExitCode_Clicked(null, null);
                }
                else if(flyout == 3)
                {
                    BarcodeScan_Clicked(null, null);
                }
                else if(flyout == 4)
                {
                    LogEstateFaults_Clicked(null, null);
                }
                else if(flyout == 5)
                {
                    EstateContacts_Clicked(null, null);
                }
                else if(flyout == 6)
                {
                    Panic_Clicked(null, null);
                }
            }
            else
            {
                // Only the first construction takes this branch. From then on, every load consumes
                // the flyout value.
                Preferences.Set("FirstLoad", false);
            }
           


        }

        /// <summary>
        /// Also async with no await, so it runs synchronously. The constructor calls it once, and
        /// the poller calls it again through ShowNewNotification and ShowNewNewsletter on the UI
        /// thread. Each run reads the two "new" flags once, so the icons reflect the flags as they
        /// stood at that moment.
        /// </summary>
        private async void SetTheme()
        {
            // With no default estate saved, the lookup key becomes "MetaData0".
            string DefaultEstateID = Preferences.Get("DefaultEstate", "0");
            // Metadata is cached per estate under "MetaData" plus the estate id. The literal
            // "null" is the fallback when nothing is cached.
            string MetaDataJson = Preferences.Get("MetaData" + DefaultEstateID, "null");

            // The poller sets these flags to true. They choose the marker icons for the
            // notifications and newsletters tiles below.
            bool NewNews = Preferences.Get("NewNewsLetter", false);
            bool NewNot = Preferences.Get("NewNotfication", false);
            // This is reset before the tiles are evaluated, so the background poller stops
            // fetching once a layout no longer includes notifications or newsletters.
            CheckNotfi = false;
            // The poller runs this again on a new notice, so the handlers of the run before are
            // taken off first and each tap still fires once.
            foreach (var tile in new[] { tile0, tile1, tile2, tile3, tile4, tile5 })
            {
                // Removing a delegate that was never added has no effect, so all seven can be
                // removed without knowing which one the tile held. Only handlers are removed:
                // Source and StyleId keep their values from the previous run. A later run that
                // lands on home_page or an unknown name therefore keeps the earlier icon.
                tile.Clicked -= this.EntryCode_Clicked;
                tile.Clicked -= this.ExitCode_Clicked;
                tile.Clicked -= this.BarcodeScan_Clicked;
                tile.Clicked -= this.LogEstateFaults_Clicked;
                tile.Clicked -= this.EstateContacts_Clicked;
                tile.Clicked -= this.Panic_Clicked;
                tile.Clicked -= this.LoadPage_Clicked;
            }


            // The layout path runs only when the cached metadata for the default estate contains
            // "appLayout". It expects at least six entries, one per tile in order: tile0 to tile5.
            // Otherwise the else branch wires the tiles to their XAML default icons.
            if (MetaDataJson.Contains("appLayout") == true)
            {
                // The Contains test is a plain substring check on the raw JSON, so the word
                // anywhere in the text selects this branch. Example: names "scan", "panic_button",
                // "home_page", "notifications", "access_code" and "exit_code" give tile0 the
                // scanner and tile1 panic. tile2 gets no handler, tile3 gets the notifications
                // route and sets CheckNotfi, tile4 gets entry codes and tile5 gets exit codes.
                MetaDataStructer MetaData = JsonConvert.DeserializeObject<MetaDataStructer>(MetaDataJson);


                // Tile names are compared case-sensitively. An unknown name, or "home_page",
                // leaves the tile with its XAML image and no click handler.
                if (MetaData.appLayout[0].tileName.Equals("access_code"))
                {
                    // Embedded images are looked up by full manifest name in the assembly that
                    // holds ImageResourceExtension. Each name must match an embedded file exactly,
                    // including the space in "app manual.png".
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.entry.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.EntryCode_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("exit_code"))
                {
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.exit.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.ExitCode_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("scan"))
                {
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.scan.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.BarcodeScan_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("estate_issues"))
                {
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.issues.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.LogEstateFaults_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("estate_contacts"))
                {
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.estatecont.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.EstateContacts_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("panic_button"))
                {
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.panic.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.Panic_Clicked;
                }
                else if(MetaData.appLayout[0].tileName.Equals("home_page"))
                {
                    
                }
                else if (MetaData.appLayout[0].tileName.Equals("my_profile"))
                {
                    // StyleId carries the Shell route that LoadPage_Clicked navigates to. It must
                    // match a registered route name.
                    tile0.StyleId = "MyProfile";
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.myprofile.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("active_codes"))
                {
                    // The route used when this tile is tapped. LoadPage_Clicked has no special
                    // case for it and simply navigates.
                    tile0.StyleId = "MyAccessCodes";
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.currentaccesscodes.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("notifications"))
                {
                    // This is also the exact string LoadPage_Clicked compares to reset the icon,
                    // so the spelling must stay identical in both places.
                    tile0.StyleId = "CourtesyNotfications";
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.notifications.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    // The courtesy icon replaces the plain one while the "NewNotfication" flag is
                    // set.
                    if(NewNot == true)
                    {
                        tile0.Source = ImageSource.FromResource(
                        "IxviNor.Images.courtesy.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    // Enables polling of both notifications and newsletters. The poller does not
                    // tell the two tile kinds apart, so either one is enough to start all
                    // requests.
                    CheckNotfi = true;
                    
                    tile0.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("newsletters"))
                {
                    // LoadPage_Clicked matches this value and swaps the dotted icon back to the
                    // plain one on tap.
                    tile0.StyleId = "News";
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.newslettershome.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    // The dotted icon marks a newsletter newer than the stored "LastCheckedDate".
                    if (NewNews == true)
                    {
                        tile0.Source = ImageSource.FromResource(
                        "IxviNor.Images.newsletterswithdot.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile0.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[0].tileName.Equals("app_manual"))
                {
                    // For this route, LoadPage_Clicked writes the manual's address into
                    // "NewsletterURL" before navigating.
                    tile0.StyleId = "MainPage";
                    tile0.Source = ImageSource.FromResource(
                    "IxviNor.Images.app manual.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile0.Clicked += this.LoadPage_Clicked;
                }




                // The same mapping as for tile0, applied to appLayout[1] and tile1. The six blocks
                // are independent, so one name may appear on several tiles and each gets its own
                // handler.
                if (MetaData.appLayout[1].tileName.Equals("access_code"))
                {
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.entry.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.EntryCode_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("exit_code"))
                {
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.exit.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.ExitCode_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("scan"))
                {
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.scan.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.BarcodeScan_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("estate_issues"))
                {
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.issues.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.LogEstateFaults_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("estate_contacts"))
                {
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.estatecont.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.EstateContacts_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("panic_button"))
                {
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.panic.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.Panic_Clicked;
                }
                else if(MetaData.appLayout[1].tileName.Equals("home_page"))
                {
                    
                }
                else if (MetaData.appLayout[1].tileName.Equals("my_profile"))
                {
                    tile1.StyleId = "MyProfile";
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.myprofile.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("active_codes"))
                {
                    tile1.StyleId = "MyAccessCodes";
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.currentaccesscodes.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("notifications"))
                {
                    tile1.StyleId = "CourtesyNotfications";
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.notifications.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNot == true)
                    {
                        tile1.Source = ImageSource.FromResource(
                        "IxviNor.Images.courtesy.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile1.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("newsletters"))
                {
                    tile1.StyleId = "News";
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.newslettershome.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNews == true)
                    {
                        tile1.Source = ImageSource.FromResource(
                        "IxviNor.Images.newsletterswithdot.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile1.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[1].tileName.Equals("app_manual"))
                {
                    tile1.StyleId = "MainPage";
                    tile1.Source = ImageSource.FromResource(
                    "IxviNor.Images.app manual.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile1.Clicked += this.LoadPage_Clicked;
                }






                // The same mapping, applied to appLayout[2] and tile2.
                if (MetaData.appLayout[2].tileName.Equals("access_code"))
                {
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.entry.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.EntryCode_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("exit_code"))
                {
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.exit.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.ExitCode_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("scan"))
                {
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.scan.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.BarcodeScan_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("estate_issues"))
                {
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.issues.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.LogEstateFaults_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("estate_contacts"))
                {
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.estatecont.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.EstateContacts_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("panic_button"))
                {
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.panic.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.Panic_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("home_page"))
                {
                    
                }
                else if (MetaData.appLayout[2].tileName.Equals("my_profile"))
                {
                    tile2.StyleId = "MyProfile";
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.myprofile.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("active_codes"))
                {
                    tile2.StyleId = "MyAccessCodes";
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.currentaccesscodes.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("notifications"))
                {
                    tile2.StyleId = "CourtesyNotfications";
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.notifications.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNot == true)
                    {
                        tile2.Source = ImageSource.FromResource(
                        "IxviNor.Images.courtesy.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile2.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("newsletters"))
                {
                    tile2.StyleId = "News";
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.newslettershome.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNews == true)
                    {
                        tile2.Source = ImageSource.FromResource(
                        "IxviNor.Images.newsletterswithdot.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile2.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[2].tileName.Equals("app_manual"))
                {
                    tile2.StyleId = "MainPage";
                    tile2.Source = ImageSource.FromResource(
                    "IxviNor.Images.app manual.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile2.Clicked += this.LoadPage_Clicked;
                }


                // The same mapping, applied to appLayout[3] and tile3.
                if (MetaData.appLayout[3].tileName.Equals("access_code"))
                {
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.entry.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.EntryCode_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("exit_code"))
                {
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.exit.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.ExitCode_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("scan"))
                {
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.scan.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.BarcodeScan_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("estate_issues"))
                {
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.issues.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.LogEstateFaults_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("estate_contacts"))
                {
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.estatecont.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.EstateContacts_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("panic_button"))
                {
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.panic.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.Panic_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("home_page"))
                {
                    
                }
                else if (MetaData.appLayout[3].tileName.Equals("my_profile"))
                {
                    tile3.StyleId = "MyProfile";
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.myprofile.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("active_codes"))
                {
                    tile3.StyleId = "MyAccessCodes";
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.currentaccesscodes.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("notifications"))
                {
                    tile3.StyleId = "CourtesyNotfications";
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.notifications.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNot == true)
                    {
                        tile3.Source = ImageSource.FromResource(
                        "IxviNor.Images.courtesy.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile3.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("newsletters"))
                {
                    tile3.StyleId = "News";
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.newslettershome.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNews == true)
                    {
                        tile3.Source = ImageSource.FromResource(
                        "IxviNor.Images.newsletterswithdot.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile3.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[3].tileName.Equals("app_manual"))
                {
                    tile3.StyleId = "MainPage";
                    tile3.Source = ImageSource.FromResource(
                    "IxviNor.Images.app manual.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile3.Clicked += this.LoadPage_Clicked;
                }



                // The same mapping, applied to appLayout[4] and tile4.
                if (MetaData.appLayout[4].tileName.Equals("access_code"))
                {
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.entry.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.EntryCode_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("exit_code"))
                {
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.exit.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.ExitCode_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("scan"))
                {
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.scan.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.BarcodeScan_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("estate_issues"))
                {
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.issues.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.LogEstateFaults_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("estate_contacts"))
                {
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.estatecont.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.EstateContacts_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("panic_button"))
                {
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.panic.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.Panic_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("home_page"))
                {
                    
                }
                else if (MetaData.appLayout[4].tileName.Equals("my_profile"))
                {
                    tile4.StyleId = "MyProfile";
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.myprofile.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("active_codes"))
                {
                    tile4.StyleId = "MyAccessCodes";
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.currentaccesscodes.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("notifications"))
                {
                    tile4.StyleId = "CourtesyNotfications";
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.notifications.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNot == true)
                    {
                        tile4.Source = ImageSource.FromResource(
                        "IxviNor.Images.courtesy.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile4.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("newsletters"))
                {
                    tile4.StyleId = "News";
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.newslettershome.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNews == true)
                    {
                        tile4.Source = ImageSource.FromResource(
                        "IxviNor.Images.newsletterswithdot.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile4.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[4].tileName.Equals("app_manual"))
                {
                    tile4.StyleId = "MainPage";
                    tile4.Source = ImageSource.FromResource(
                    "IxviNor.Images.app manual.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile4.Clicked += this.LoadPage_Clicked;
                }

                // The same mapping, applied to appLayout[5] and tile5. This is the last index
                // read, which is why a layout needs six entries.
                if (MetaData.appLayout[5].tileName.Equals("access_code"))
                {
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.entry.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.EntryCode_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("exit_code"))
                {
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.exit.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.ExitCode_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("scan"))
                {
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.scan.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.BarcodeScan_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("estate_issues"))
                {
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.issues.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.LogEstateFaults_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("estate_contacts"))
                {
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.estatecont.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.EstateContacts_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("panic_button"))
                {
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.panic.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.Panic_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("home_page"))
                {
                    
                }
                else if (MetaData.appLayout[5].tileName.Equals("my_profile"))
                {
                    tile5.StyleId = "MyProfile";
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.myprofile.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("active_codes"))
                {
                    tile5.StyleId = "MyAccessCodes";
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.currentaccesscodes.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("notifications"))
                {
                    tile5.StyleId = "CourtesyNotfications";
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.notifications.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNot == true)
                    {
                        tile5.Source = ImageSource.FromResource(
                        "IxviNor.Images.courtesy.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile5.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("newsletters"))
                {
                    tile5.StyleId = "News";
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.newslettershome.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    if (NewNews == true)
                    {
                        tile5.Source = ImageSource.FromResource(
                        "IxviNor.Images.newsletterswithdot.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    }
                    CheckNotfi = true;

                    tile5.Clicked += this.LoadPage_Clicked;
                }
                else if (MetaData.appLayout[5].tileName.Equals("app_manual"))
                {
                    tile5.StyleId = "MainPage";
                    tile5.Source = ImageSource.FromResource(
                    "IxviNor.Images.app manual.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                    tile5.Clicked += this.LoadPage_Clicked;
                }




            }
            else
            {
                // The fixed default order used when no layout is cached. Icons and StyleId are not
                // touched, and CheckNotfi stays false, so the poller idles. None of these six
                // handlers reads StyleId.
                tile0.Clicked += this.EntryCode_Clicked;
                tile1.Clicked += this.ExitCode_Clicked;
                tile2.Clicked += this.BarcodeScan_Clicked;
                tile3.Clicked += this.LogEstateFaults_Clicked;
                tile4.Clicked += this.EstateContacts_Clicked;
                tile5.Clicked += this.Panic_Clicked;
            }






        }

        /// <summary>
        /// Asks whether to capture the current GPS position as the stand location and, on success,
        /// stores a maps link under "StandLocation". Declining offers a reminder, and refusing the
        /// reminder stores "DNR". Only the constructor calls it, and only when nothing is saved.
        /// </summary>
        private async void GetStandLocation()
        {
            // Permission is requested before the first dialog, and again if it is still not
            // granted, both before and after that dialog. GPS is then read whatever the final
            // status is, and a refusal ends in the null path below.
            var Locationstatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (Locationstatus != PermissionStatus.Granted)
            {
                Locationstatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            // DisplayAlert returns true for the first button ("Yes Please") and false for the
            // second.
            bool StandLocation = await DisplayAlert("No Stand Location Saved", "You do not have your stand location saved. would you like to save your stand location now ?", "Yes Please", "No Thank You");
            if (StandLocation == true)
            {
                if (Locationstatus != PermissionStatus.Granted)
                {
                    Locationstatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                }
               // The two notices are awaited one after the other, so the GPS read starts only
               // after the user has dismissed both.
               await DisplayAlert("Get stand location", "Please stand as close to your driveway/unit as possible. The GPS will attempt to get your current location and use it as your stand location.", "Okay");
                await DisplayAlert("Get stand location", "GPS is getting your stand location, Please wait.", "Okay");
                // The spinner is stopped both on the failure path and after saving.
                loading.IsRunning = true;
                // Location can return null or throw here; then nothing is saved.
                Location location = null;
                try
                {
                    // Best accuracy with a 10 second limit. Any exception is swallowed and leaves
                    // location null, which takes the failure path.
                    location = await Geolocation.GetLocationAsync(new GeolocationRequest
                    {
                        DesiredAccuracy = GeolocationAccuracy.Best,
                        Timeout = TimeSpan.FromSeconds(10)
                    });
                }
                catch (Exception) { }
                // Covers both a swallowed exception and a null result. "StandLocation" is left as
                // it was, so the prompt returns on a later launch.
                if (location == null)
                {
                    loading.IsRunning = false;
                    await DisplayAlert("Location Not Set", "The GPS could not get your location, please try again.", "Okay");
                    return;
                }
                // Latitude and Longitude are formatted with the current culture, so the decimal
                // separator may be ',' rather than '.'. Where it is '.', the loop below starts at
                // its second state, as the first comma is already the separator.
                string LocationGather = location.Latitude.ToString() + "," + location.Longitude.ToString();
                char[] LocationCharGather = LocationGather.ToCharArray();
                string FinalLocation = string.Empty;
                int STATE = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator == "," ? 0 : 1;
                // This is a small state machine that turns "lat,lon" into a query value. The first
                // comma becomes '.', the second comma is kept as the separator, and any later
                // comma becomes '.'. For example, under a culture that uses a comma decimal,
                // "-26,1,28,0" becomes "-26.1,28.0".
                for (int i = 0; i < LocationGather.Length; i++)
                {
                    // State 0 is used only under comma-decimal cultures. It copies the latitude's
                    // whole part and turns its decimal comma into '.'.
                    if (STATE == 0)
                    {
                        if (!LocationCharGather[i].Equals(',')) { FinalLocation = FinalLocation + string.Format("{0}", LocationCharGather[i]); }
                        else { STATE = STATE + 1; FinalLocation = FinalLocation + "."; }
                    }
                    else if (STATE == 1)
                    {
                        // State 1 copies the rest of the latitude, then keeps the next comma as
                        // the lat/lon separator. Under a '.' culture, "-26.1,28" passes through
                        // unchanged as "-26.1,28".
                        if (LocationCharGather[i].Equals(',')) { STATE = STATE + 1; FinalLocation = FinalLocation + string.Format("{0}", LocationCharGather[i]); }
                        else { FinalLocation = FinalLocation + string.Format("{0}", LocationCharGather[i]); }
                    }
                    else
                    {
                        // State 2 copies the longitude, and any comma here is its decimal
                        // separator, turned into '.'.
                        if (!LocationCharGather[i].Equals(',')) { FinalLocation = FinalLocation + string.Format("{0}", LocationCharGather[i]); }
                        else { FinalLocation = FinalLocation + "."; }
                    }
                }
                // The saved value is a complete maps link, not raw coordinates. Other pages read
                // it back from "StandLocation".
                FinalLocation = "https://maps.google.com/maps?q=" + FinalLocation;
                // The success alert is awaited before the preference is written, so the link is
                // saved only after the user dismisses it.
                await DisplayAlert("Location Set", "Successful", "Okay");
                Preferences.Set("StandLocation", FinalLocation);
                loading.IsRunning = false;
            }
            else if (StandLocation != true)
            {
                // Reuses the same bool for the reminder question. Choosing "Yes Please Remind Me"
                // returns true and writes nothing.
                StandLocation = await DisplayAlert("No Stand Location Saved", "Would you like to be remined to save your stand location the next time your app opens?", "Yes Please Remind Me", "No Thank You");
                if (StandLocation != true)
                {
                    // "DNR" is a sentinel value. Because it is not "Null", the constructor will
                    // not prompt again on later launches. Choosing to be reminded leaves the key
                    // unset, so the prompt returns on the next open.
                    Preferences.Set("StandLocation", "DNR");
                }
            }
        }

        /// <summary>
        /// Applies the dark palette to the page, header, both labels, all six tiles, the Shell
        /// flyout and the slider icon. LightModeChange sets exactly the same controls, so either
        /// call fully replaces the other palette.
        /// </summary>
        private void DarkModeChange()
        {
            homepage.BackgroundColor = Color.FromHex("#262626");
            Header.BackgroundColor = Color.FromHex("#444444");
            DarkModeLabel.TextColor = Color.White;
            VersionLabel.TextColor = Color.White;
            tile0.BackgroundColor = Color.FromHex("#333333");
            tile1.BackgroundColor = Color.FromHex("#333333");
            tile2.BackgroundColor = Color.FromHex("#333333");
            tile3.BackgroundColor = Color.FromHex("#333333");
            tile4.BackgroundColor = Color.FromHex("#333333");
            tile5.BackgroundColor = Color.FromHex("#333333");
            // The flyout colour is shared across the whole Shell, so it needs Shell.Current to be
            // available when this runs.
            Shell.Current.FlyoutBackgroundColor = Color.FromHex("#333333");
            Slider.Source = ImageSource.FromResource("IxviNor.Images.sliderwhite.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);

        }

        /// <summary>
        /// The light counterpart. Because each method writes the same set of properties, the order
        /// in which the two are called never leaves mixed colours.
        /// </summary>
        private void LightModeChange()
        {
            homepage.BackgroundColor = Color.FromHex("#ebeef3");
            Header.BackgroundColor = Color.FromHex("#ffffff");
            DarkModeLabel.TextColor = Color.Gray;
            VersionLabel.TextColor = Color.Gray;
            tile0.BackgroundColor = Color.FromHex("#ffffff");
            tile1.BackgroundColor = Color.FromHex("#ffffff");
            tile2.BackgroundColor = Color.FromHex("#ffffff");
            tile3.BackgroundColor = Color.FromHex("#ffffff");
            tile4.BackgroundColor = Color.FromHex("#ffffff");
            tile5.BackgroundColor = Color.FromHex("#ffffff");
            Shell.Current.FlyoutBackgroundColor = Color.FromHex("#ebeef3");
            Slider.Source = ImageSource.FromResource("IxviNor.Images.slider.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }

        /// <summary>
        /// Applies the scheme at once and saves it, so the constructor restores the same choice on
        /// the next launch. The thumb turns blue when on and pale grey when off.
        /// </summary>
        private void Switch_Toggled(object sender, ToggledEventArgs e)
        {


            if (DarkMode.IsToggled == true)
            {
                DarkMode.ThumbColor = Color.FromHex("#2799fa");
                DarkModeChange();
                Preferences.Set("DarkMode", true);
            }
            else
            {
                DarkMode.ThumbColor = Color.FromHex("#ebeef3");
                LightModeChange();
                Preferences.Set("DarkMode", false);
            }

        }

        /// <summary>
        /// Shared handler for every tile mapped to a page route: notifications, newsletters,
        /// profile, active codes and the manual. The sender is cast with as, so a sender that is
        /// not an ImageButton gives null and the StyleId read throws.
        /// </summary>
        private async void LoadPage_Clicked(object sender, EventArgs e)
        {
            var ClickedImageButton = sender as ImageButton;

            string PageToLoad = ClickedImageButton.StyleId;
            // Opening news or notifications resets the tile to its icon without the marker dot.
            // The "new" preference flag itself is not cleared here.
            if (PageToLoad.Equals("News"))
            {
                // Because the preference flag is still set, the next SetTheme run puts the marker
                // icon back.
                ClickedImageButton.Source = ImageSource.FromResource(
                        "IxviNor.Images.newslettershome.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
            }
            if (PageToLoad.Equals("CourtesyNotfications"))
            {
                ClickedImageButton.Source = ImageSource.FromResource(
                        "IxviNor.Images.notifications.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);

            }
            // The manual tile reuses the "NewsletterURL" key, and the "MainPage" route displays
            // whatever PDF that key holds, so the tap writes the manual's address there, as a
            // newsletter tap writes its own.
            if (PageToLoad.Equals("MainPage"))
            {
                // A fixed document address. Logo_Clicked writes the same one when no logo action
                // is cached.
                Preferences.Set("NewsletterURL", "https://files.example/app-manual.pdf");
            }
            // Navigation uses the route stored in StyleId. A tile without one would pass a null
            // route.
            await Shell.Current.GoToAsync(PageToLoad);
        }

        /// <summary>
        /// The entry and exit handlers differ only in the "IsExit" value and the single-estate
        /// route. The other two routes are shared and rely on "IsExit" to tell the cases apart.
        /// </summary>
        private void EntryCode_Clicked(object sender, EventArgs e)
        {
            // "IsExit" tells the shared code pages which kind of code to produce. It must be set
            // before navigating.
            Preferences.Set("IsExit", false);
            // The "SignleEstate" key name must match exactly what is written elsewhere. A value of
            // 1 goes straight to a code page, 2 goes to a code type choice, and anything else asks
            // for an estate first.
            int Singleorlist = Preferences.Get("SignleEstate", 1);
            // With the key unset, the default of 1 sends the user straight to the single-estate
            // code page.
            if (Singleorlist == 1)
            {

                // Navigation is not awaited, so the handler returns before the page change
                // completes.
                Shell.Current.GoToAsync("EntryExitCodePage");
            }
            else if (Singleorlist == 2)
            {
                Shell.Current.GoToAsync("CodeType");
            }
            else
            {
                Shell.Current.GoToAsync("SelectEstate");
            }

        }
        /// <summary>
        /// The single-estate exit route is "CodeDisplayExit" rather than "EntryExitCodePage". The
        /// "SignleEstate" rules are the same as for entry codes.
        /// </summary>
        private void ExitCode_Clicked(object sender, EventArgs e)
        {
            Preferences.Set("IsExit", true);
            int Singleorlist = Preferences.Get("SignleEstate", 1);
            if (Singleorlist == 1)
            {

                Shell.Current.GoToAsync("CodeDisplayExit");
            }
            else if (Singleorlist == 2)
            {
                Shell.Current.GoToAsync("CodeType");
            }
            else
            {
                Shell.Current.GoToAsync("SelectEstate");
            }
        }

        /// <summary>
        /// Opens the panic page only after location permission is granted and a quick position
        /// probe succeeds. Any failure shows an alert and leaves the user on this page.
        /// </summary>
        private async void Panic_Clicked(object sender, EventArgs e)
        {
            // A counter shared with the scan button. Every second tap shows the location reminder,
            // and the counter is then reset to zero after the permission request.
            locationclick = locationclick + 1;
            if(locationclick == 2)
            {
                await DisplayAlert("Location service", "Please remember to allow the app access to your location and that your location server is switched on.", "OK");
                locationclick=0;
            }
            bool failedLocation = false;
            // The counter is set to 0 right after this request, so a run that gets this far always
            // leaves it at 0.
            var Locationstatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            locationclick = 0;
            if (Locationstatus != PermissionStatus.Granted)
            {
                // A second request if the first was not granted. The status from here decides
                // navigation at the end.
                Locationstatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            try
            {
                // The probe uses low accuracy and a 1 second limit, and its result is discarded.
                // Only an exception marks failure, so a probe that returns without a position
                // still lets navigation go ahead.
                var location = await Geolocation.GetLocationAsync(new GeolocationRequest
                {
                    DesiredAccuracy = GeolocationAccuracy.Low,
                    Timeout = TimeSpan.FromSeconds(1)
                });

            }
            catch (FeatureNotSupportedException)
            {
                // Not awaited, so the handler goes on without waiting for the alert to be
                // dismissed.
                DisplayAlert("No GPS Detected", "Your mobile doesn't appear to have a GPS.", "OK");
                // Blocks navigation below even when permission was granted.
                failedLocation = true;
            }
            catch (FeatureNotEnabledException)
            {
                DisplayAlert("Location service not enabled", "Your location service is disabled. Please enable your location services before attempting to use this feature.", "OK");
                failedLocation = true;
            }
            catch (PermissionException)
            {
                DisplayAlert("Location permission denied.", "Location service doesn't have permission to use your location. Please allow the app access to your location services before attempting to use this feature.", "OK");
                failedLocation = true;
            }

            //Something else happened
            catch (Exception)
            {
                // This block comes last because C# rejects a more specific catch placed after one
                // for Exception. Every failure not matched above lands here.
                DisplayAlert("Location failed.", "Failed to retrieve location. Please try again.", "OK");
                failedLocation = true;
            }

            // The panic page opens only when permission is granted and the probe did not throw.
            if (Locationstatus == PermissionStatus.Granted && failedLocation == false)
            { await Shell.Current.GoToAsync("Panic"); }
           
        }

        /// <summary>
        /// Checks the status first, so no prompt appears when Photos access is already granted. The
        /// other handlers call RequestAsync directly.
        /// </summary>
        private async void LogEstateFaults_Clicked(object sender, EventArgs e)
        {
            // The Photos permission is required before fault logging. The page does not open
            // unless it is granted.
            var Storagestatus = await Permissions.CheckStatusAsync<Permissions.Photos>();
            // Only a status other than granted triggers the prompt. Whatever it returns is the
            // final answer for this tap.
            if (Storagestatus != PermissionStatus.Granted)
            {
                Storagestatus = await Permissions.RequestAsync<Permissions.Photos>();
            }
            if (Storagestatus == PermissionStatus.Granted)
            { await Shell.Current.GoToAsync("LogEstateFaults"); }
          
        }

        /// <summary>
        /// Opens contacts with no permission check.
        /// </summary>
        private async void EstateContacts_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("EstateContacts");
        }

        /// <summary>
        /// Goes straight to the "News" route without touching any tile icon, unlike a newsletters
        /// tile routed through LoadPage_Clicked.
        /// </summary>
        private async void newsletters_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("News");
        }

        /// <summary>
        /// Opens the scanner only when the permission helper, the camera and location checks and
        /// the location probe all succeed. The constructor and the flyout trigger also run it, with
        /// null arguments.
        /// </summary>
        private async void BarcodeScan_Clicked(object sender, EventArgs e)
        {
            locationclick = locationclick + 1;
            if (locationclick == 2)
            {
                await DisplayAlert("Location service", "Please remember to allow the app access to your location and that your location server is switched on.", "OK");
                locationclick = 0;
            }
            bool failedLocation = false;
            // All three checks, the custom permission helper, camera and location, must pass,
            // along with the location probe, before the scanner opens.
            bool allowed = await Methods.AskForRequiredPermission();
            // Camera access is requested up to three times, and the status from the last request
            // is the one tested at the end.
            var Camerastatus = await Permissions.RequestAsync<Permissions.Camera>();
            if (Camerastatus != PermissionStatus.Granted)
            {
                Camerastatus = await Permissions.RequestAsync<Permissions.Camera>();
            }
            Camerastatus = await Permissions.RequestAsync<Permissions.Camera>();
            if (Camerastatus != PermissionStatus.Granted)
            {
                // This warning is shown but does not return. The final check below is what
                // prevents navigation.
                await DisplayAlert("Camera Access Denied", "SolneTro does not have permission to use your camera. Please allow permission under your phone's settings", "OK");
            }

            var Locationstatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            // Resets the shared counter, as in Panic_Clicked.
            locationclick = 0;
            if (Locationstatus != PermissionStatus.Granted)
            {
                Locationstatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }

            try
            {
                // The same low-accuracy, 1 second probe as in Panic_Clicked. Only an exception
                // counts as failure.
                var location = await Geolocation.GetLocationAsync(new GeolocationRequest
                {
                    DesiredAccuracy = GeolocationAccuracy.Low,
                    Timeout = TimeSpan.FromSeconds(1)
                });
            }
            catch (FeatureNotSupportedException)
            {
                DisplayAlert("No GPS Detected", "Your mobile doesn't appear to have a GPS.", "OK");
                failedLocation = true;
            }
            catch (FeatureNotEnabledException)
            {
                DisplayAlert("Location service not enabled", "Your location service is disabled. Please enable your location services before attempting to use this feature.", "OK"); ;
                failedLocation = true;
            }
            catch (PermissionException)
            {
                DisplayAlert("Location permission denied.", "Location service doesn't have permission to use your location. Please allow the app access to your location services before attempting to use this feature.", "OK");
                failedLocation = true;
            }

            //Something else happened
            catch (Exception)
            {
                DisplayAlert("Location failed.", "Failed to retrieve location. Please try again.", "OK");
                failedLocation = true;
            }

            // Example: the helper returns true and camera and location are granted, but location
            // services are off. The probe throws FeatureNotEnabledException, failedLocation
            // becomes true and the scanner does not open.
            if (allowed == true && Locationstatus == PermissionStatus.Granted && Camerastatus == PermissionStatus.Granted && failedLocation == false)
            {
              
                await Shell.Current.GoToAsync("BarcodeScan");
            }
        }

        /// <summary>
        /// Opens the Shell flyout menu.
        /// </summary>
        private void Slider_Clicked(object sender, EventArgs e)
        {
            Shell.Current.FlyoutIsPresented = true;
        }

        private async void Logo_Clicked(object sender, EventArgs e)
        {
            // Undoes the shrink applied in Logo_Pressed, because the logo handles Released instead
            // of Clicked.
            MainLogo.Scale = 1.0;
            // The same per-estate key that SetTheme reads.
            string DefaultEstateID = Preferences.Get("DefaultEstate", "0");
            string MetaDataJson = Preferences.Get("MetaData" + DefaultEstateID, "null");
            // A custom logo action applies only when the cached metadata contains
            // "HomePageLogoClicked". Only its first entry is used, and a Type other than "URL" or
            // "PDF" does nothing.
            if (MetaDataJson.Contains("HomePageLogoClicked"))
            {
                // Only HomePageLogoClicked is filled. The list must hold at least one entry with a
                // non-null Type, or the [0] index or the Equals call throws.
                HomeButtonURL MetaData = JsonConvert.DeserializeObject<HomeButtonURL>(MetaDataJson);

                if (MetaData.HomePageLogoClicked[0].Type.Equals("URL"))
                {
                    // The string is parsed into a Uri and handed to the platform to open. A
                    // malformed address makes the Uri constructor throw.
                    Device.OpenUri(new Uri(MetaData.HomePageLogoClicked[0].URL));
                }
                else if (MetaData.HomePageLogoClicked[0].Type.Equals("PDF"))
                {
                    // The same hand-off as the manual tile: the address goes into "NewsletterURL"
                    // before the "MainPage" route opens.
                    Preferences.Set("NewsletterURL", MetaData.HomePageLogoClicked[0].PDF);
                    await Shell.Current.GoToAsync("MainPage");
                }
            }
            else
            {
                // Without a logo action, the logo opens the same manual document the app_manual
                // tile uses.
                Preferences.Set("NewsletterURL", "https://files.example/app-manual.pdf");
                await Shell.Current.GoToAsync("MainPage");
            }
        }

        private void Logo_Pressed(object sender, EventArgs e)
        {
            // A press shrinks the logo to 70 percent, and Logo_Clicked sets it back to full size.
            MainLogo.Scale = 0.7;
        }

        /// <summary>
        /// Started once per HomePage construction via Task.Run, so building the page again starts
        /// another loop alongside the first. The declared Task&lt;object&gt; never completes,
        /// because the loop has no exit.
        /// </summary>
        public async Task<object> GetNewNewsNotfis()
        {
            // This loop never ends. It starts from the constructor and keeps running for the life
            // of the process, even after the page is gone. Any exception falls through to the
            // catch, waits 5 seconds and retries.
            while (true)
            {
                // Both flags are read at the start of each pass. Once a flag is true, that kind of
                // check is skipped on every later pass.
                bool NewNews = Preferences.Get("NewNewsLetter", false);
                bool NewNot = Preferences.Get("NewNotfication", false);
                // One try covers both checks, so a failure in the notification request also skips
                // the newsletter check for that pass.
                try
                {
                    // CheckNotfi is only true when SetTheme placed a notifications or newsletters
                    // tile. Without one, the loop just idles every 5 seconds and makes no
                    // requests.
                    if (CheckNotfi == true)
                    {
                        

                        // Notifications are fetched only while no new one is flagged.
                        if (NewNot == false)
                        {
                           
                            // using var disposes the client when the enclosing if block ends,
                            // after the notification check.
                            using var clientNotfi = new HttpClient();
                            clientNotfi.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                            // The account name saved under "UserName" is appended to the path.
                            // With none saved, the default text is sent instead.
                            var responseNotfi = await clientNotfi.GetStringAsync("https://portal.example/api2/access/notifications/" + Preferences.Get("UserName", "No Password Saved for this account"));
                            var MyNotfi = JsonConvert.DeserializeObject<List<MyArrayNotfi>>(responseNotfi);
                            // Only the first entry of the response is read, so this assumes the
                            // server lists the newest notification first. An empty list would
                            // throw here, and the catch below turns that into a 5 second wait.
                            DateTime Newdate = DateTime.Parse(MyNotfi[0].datetimestamp);
                            // On the first run nothing is stored, so the fetched date is its own
                            // default and compares equal. That stores it as the baseline without
                            // raising the flag. Only a later, strictly newer timestamp marks a new
                            // notification.
                            DateTime Date = Preferences.Get("LastCheckedDateNotif", Newdate);
                            // If the stored date is later than the fetched one, neither branch
                            // runs and nothing is written.
                            if (Date == Newdate)
                            {
                                Preferences.Set("LastCheckedDateNotif", Newdate);
                            }
                            else if (Date < Newdate)
                            {
                                // The flag stays set, and polling for notifications stops, until
                                // something else in the app clears "NewNotfication". SetTheme then
                                // swaps the notifications tile to the courtesy icon.
                                Preferences.Set("NewNotfication", true);

                                // Preferences are written on this background task, but SetTheme
                                // changes controls, so it has to be marshalled to the UI thread.
                                Device.BeginInvokeOnMainThread(ShowNewNotification);

                            }

                        }
                        // Skipped once "NewNewsLetter" is true.
                        if (NewNews == false)
                        {

                            // With no estate list saved, the fallback text is not valid JSON.
                            // Deserializing it throws, and the pass ends in the catch's 5 second
                            // wait.
                            string Estates = Preferences.Get("EstateList", "SelectEstate");
                            List<MyArray> SelectedEstate = JsonConvert.DeserializeObject<List<MyArray>>(Estates);


                            // One client serves every estate request in this pass and is disposed
                            // after the loop.
                            var httpClient = new HttpClient();
                            httpClient.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");



                            // Walks the estate list in order, sending one request per run of equal
                            // adjacent names.
                            for (int i = 0; i < SelectedEstate.Count; i++)
                            {
                                // An estate listed again next is checked once, at its last
                                // entry; the last estate in the list is always checked.
                                if (i < SelectedEstate.Count - 1 && SelectedEstate[i].name.Equals(SelectedEstate[i + 1].name))
                                {

                                }
                                else
                                {
                                    // Example: names A, A, B at indexes 0, 1 and 2 send requests
                                    // for indexes 1 and 2 only, so the id of the second A entry is
                                    // the one used.
                                    var response = await httpClient.GetStringAsync("https://portal.example/api2/access/newsletters/" + SelectedEstate[i].id);


                                    // An empty array deserializes to an empty list without error,
                                    // and the exact-text test below skips it. A response such as
                                    // "[ ]" with spaces would pass that test, and the [0] index
                                    // would then throw into the catch.
                                    var MyValues = JsonConvert.DeserializeObject<List<NewslettersData>>(response);
                                    // An empty JSON array means this estate has no newsletters.
                                    // Checking for it first avoids indexing into an empty list.
                                    if (!response.Equals("[]"))
                                    {
                                        // The first record is taken as the estate's newest. Its
                                        // date string must parse under the current culture, or the
                                        // pass ends in the catch.
                                        DateTime Newdate = DateTime.Parse(MyValues[0].date);
                                        // "LastCheckedDate" is a single key shared by all estates.
                                        // Each estate's newest date is compared against the same
                                        // stored value.
                                        DateTime Date = Preferences.Get("LastCheckedDate", Newdate);
                                        // Example: on the first pass, estate A's newest date, day
                                        // 5, equals its own default and becomes the baseline.
                                        // Estate B's newest, day 9, is later than the stored day 5
                                        // and sets the flag in the same pass. A B date of day 3
                                        // would change nothing.
                                        if (Date == Newdate)
                                        {
                                            Preferences.Set("LastCheckedDate", Newdate);
                                        }
                                        else if (Date < Newdate)
                                        {

                                            // The loop goes on with the remaining estates, and
                                            // each later estate with a newer date queues another
                                            // SetTheme run.
                                            Preferences.Set("NewNewsLetter", true);
                                            Device.BeginInvokeOnMainThread(ShowNewNewsletter);

                                        }
                                    }

                                }
                            }
                            SelectedEstate = null;
                            httpClient.Dispose();


                        }
                        // With a notice tile present, the network is polled every 30 seconds.
                        // Without one, the loop checks again every 5 seconds.
                        await Task.Delay(30000);
                    }
                    else
                    {
                        await Task.Delay(5000);
                    }
                }
                catch (Exception)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {

                    });
                    // After a failure, the next pass starts in 5 seconds, sooner than the 30
                    // second wait after a successful pass with a notice tile.
                    await Task.Delay(5000);
                }
                  
            }
       
        }

        /// <summary>
        /// These let the poller re-run SetTheme on the UI thread, so the tile icons pick up the
        /// new notification or newsletter flag.
        /// </summary>
        private void ShowNewNotification()
        {
            SetTheme();
        }
        private void ShowNewNewsletter()
        {
            SetTheme();
        }
    }
}
