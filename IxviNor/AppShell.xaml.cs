/*
 * Shell code-behind that registers navigation routes for the app's pages and decides which flyout
 * tabs are shown, using per-estate settings held in Xamarin.Essentials Preferences. The
 * constructor registers routes and then calls SetTheme, which shows or hides tabs from the stored
 * flags and then recomputes those flags from the selected estate's cached metadata text. The
 * recomputed flags are only written to Preferences, so they reach the menu the next time an
 * AppShell is built. Two handlers either leave the shell for a login page or go to the Info route.
 */
using IxviNor.Views;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace IxviNor
{
    public partial class AppShell : Xamarin.Forms.Shell
    {
        /// <summary>
        /// Data shape with a list of layout entries and an error text; nothing else in this class
        /// reads or fills it.
        /// </summary>
        public class MetaDataStructer
        {
            public List<EstateappLayout> appLayout { get; set; }

            public string error { get; set; }
        }

        public class EstateappLayout
        {
            public bool visible { get; set; }
            public string tileName { get; set; }
        }

        /// <summary>
        /// Each registered route name is the page class name, so a call like GoToAsync("Info")
        /// resolves to the Info page registered here.
        /// </summary>
        public AppShell()
        {
            InitializeComponent();

            Routing.RegisterRoute(nameof(OTP), typeof(OTP));
            Routing.RegisterRoute(nameof(SignUp), typeof(SignUp));
            Routing.RegisterRoute(nameof(EntryExitCodePage), typeof(EntryExitCodePage));
            Routing.RegisterRoute(nameof(SelectEstate), typeof(SelectEstate));
            Routing.RegisterRoute(nameof(Panic), typeof(Panic));
            Routing.RegisterRoute(nameof(ExitCodePage), typeof(ExitCodePage));
            Routing.RegisterRoute(nameof(EstateContacts), typeof(EstateContacts));
            Routing.RegisterRoute(nameof(BarcodeScan), typeof(BarcodeScan));
            Routing.RegisterRoute(nameof(CodeDisplay), typeof(CodeDisplay));
            Routing.RegisterRoute(nameof(CodeType), typeof(CodeType));
            Routing.RegisterRoute(nameof(LogEstateFaults), typeof(LogEstateFaults));
            Routing.RegisterRoute(nameof(MyProfile), typeof(MyProfile));
            Routing.RegisterRoute(nameof(CodeDisplayExit), typeof(CodeDisplayExit));
            Routing.RegisterRoute(nameof(PanicContacts), typeof(PanicContacts));
            Routing.RegisterRoute(nameof(CourtesyNotfications), typeof(CourtesyNotfications));
            Routing.RegisterRoute(nameof(MyAccessCodes), typeof(MyAccessCodes));
            Routing.RegisterRoute(nameof(News), typeof(News));
            Routing.RegisterRoute(nameof(Info), typeof(Info));
            Routing.RegisterRoute(nameof(MainPage), typeof(MainPage));
            Routing.RegisterRoute(nameof(ContractorsPermissionForm), typeof(ContractorsPermissionForm));
            Routing.RegisterRoute(nameof(FacilitiesBooking), typeof(FacilitiesBooking));
            Routing.RegisterRoute(nameof(LogEstateFaults), typeof(LogEstateFaults));
            // SetTheme contains no await, so although it is async void it runs to completion
            // before the constructor returns.
            SetTheme();
        }


        async void SetTheme()
        {
            // Metadata is stored per estate under "MetaData" followed by the estate id, so with
            // DefaultEstate "7" the key read is "MetaData7".
            var defaultEstate = Preferences.Get("DefaultEstate", "0");
            var metaData = Preferences.Get("MetaData" + defaultEstate, "null");
            //FYI it must be defaulted to something that doesn't contain the reserved word

            int ContractorsPermissionFormShowOnSideMenu = Preferences.Get("ContractorsPermissionFormEnabled", 0);
            int facilitiesBookingShowOnSideMenu = Preferences.Get("facilitiesBookingEnabled", 0);
            int estateissuesShowOnSideMenu = Preferences.Get("estateissuesEnabled", 0);
            int barcodeScannerShowOnSideMenu = Preferences.Get("barcodeScannerEnabled", 0);

            if (ContractorsPermissionFormShowOnSideMenu == 1)
            {
                ContractorsPermissionFormTab.IsEnabled = true;
                ContractorsPermissionFormTab.IsVisible = true;
            }
            if (facilitiesBookingShowOnSideMenu == 1)
            {
                FacilitiesBookingTab.IsEnabled = true;
                FacilitiesBookingTab.IsVisible = true;
            }
            if (estateissuesShowOnSideMenu == 1)
            {
                LogEstateFaultsTab.IsEnabled = true;
                LogEstateFaultsTab.IsVisible = true;
            }
            if (barcodeScannerShowOnSideMenu == 1)
            {
                BarcodeScanTab.IsEnabled = true;
                BarcodeScanTab.IsVisible = true;
            }

            //reset any previous set exceptions
            ContractorsPermissionFormShowOnSideMenu = 0;
            facilitiesBookingShowOnSideMenu = 0;
            estateissuesShowOnSideMenu = 0;
            barcodeScannerShowOnSideMenu = 0;

            // These five tabs are opt-out: the flag defaults to 1, and a tab is only hidden when
            // its flag is 0.
            int myProfileInFlyout = Preferences.Get("myProfileEnabled", 1);
            int MyAccessCodesInFlyout = Preferences.Get("MyAccessCodesEnabled", 1);
            int NotificationsInFlyout = Preferences.Get("NotificationsEnabled", 1);
            int NewslettersInFlyout = Preferences.Get("NewslettersEnabled", 1);
            int InfoInFlyout = Preferences.Get("InfoEnabled", 1);

            if (myProfileInFlyout == 0)
            {
                MyProfileTab.IsEnabled = false;
                MyProfileTab.IsVisible = false;
            }
            if (MyAccessCodesInFlyout == 0)
            {
                AccessCodesTab.IsEnabled = false;
                AccessCodesTab.IsVisible = false;
            }
            if (NotificationsInFlyout == 0)
            {
                NotificationsTab.IsEnabled = false;
                NotificationsTab.IsVisible = false;
            }
            if (NewslettersInFlyout == 0)
            {
                NewslettersTab.IsEnabled = false;
                NewslettersTab.IsVisible = false;
            }
            if (InfoInFlyout == 0)
            {
                InfoTab.IsEnabled = false;
                InfoTab.IsVisible = false;
            }

            // Opt-out locals are reset to 1 so that only an explicit false in the current metadata
            // can turn them off again.
            myProfileInFlyout = 1;
            MyAccessCodesInFlyout = 1;
            NotificationsInFlyout = 1;
            NewslettersInFlyout = 1;
            InfoInFlyout = 1;

            // Matching is plain substring search on the raw metadata text, so only the compact
            // form with no space after the colon counts, for example "InfoInFlyout":false but not
            // "InfoInFlyout": false.
            if (metaData.Contains("\"ContractorsPermissionFormInFlyout\":true"))
            {
                ContractorsPermissionFormShowOnSideMenu = 1;
                Preferences.Set("ContractorsPermissionFormEnabled", ContractorsPermissionFormShowOnSideMenu);
            }
            if (metaData.Contains("\"facilitiesBookingInFlyout\":true"))
            {
                facilitiesBookingShowOnSideMenu = 1;
                Preferences.Set("facilitiesBookingEnabled", facilitiesBookingShowOnSideMenu);
            }
            if (metaData.Contains("\"estateIssuesInFlyout\":true"))
            {
                estateissuesShowOnSideMenu = 1;
                Preferences.Set("estateissuesEnabled", estateissuesShowOnSideMenu);
            }
            if (metaData.Contains("\"BarcodeScannerInFlyout\":true"))
            {
                barcodeScannerShowOnSideMenu = 1;
                Preferences.Set("barcodeScannerEnabled", barcodeScannerShowOnSideMenu);
            }
            if (metaData.Contains("\"MyProfileInFlyout\":false"))
            {
                myProfileInFlyout = 0;
                Preferences.Set("myProfileEnabled", myProfileInFlyout);
            }
            if (metaData.Contains("\"MyAccessCodesInFlyout\":false"))
            {
                MyAccessCodesInFlyout = 0;
                Preferences.Set("MyAccessCodesEnabled", MyAccessCodesInFlyout);
            }

            if (metaData.Contains("\"NotificationsInFlyout\":false"))
            {
                NotificationsInFlyout = 0;
                Preferences.Set("NotificationsEnabled", NotificationsInFlyout);
            }
            if (metaData.Contains("\"NewslettersInFlyout\":false"))
            {
                NewslettersInFlyout = 0;
                Preferences.Set("NewslettersEnabled", NewslettersInFlyout);
            }
            if (metaData.Contains("\"InfoInFlyout\":false"))
            {
                InfoInFlyout = 0;
                Preferences.Set("InfoEnabled", InfoInFlyout);
            }

            // Every flag is written here whether or not it matched, so a key absent from the
            // current metadata falls back to its default. For example, a stored
            // NotificationsEnabled of 0 hides the tab on this run, but if the metadata no longer
            // has "NotificationsInFlyout":false, this writes 1 and the tab shows on the next
            // launch.
            Preferences.Set("facilitiesBookingEnabled", facilitiesBookingShowOnSideMenu);
            Preferences.Set("ContractorsPermissionFormEnabled", ContractorsPermissionFormShowOnSideMenu);
            Preferences.Set("estateissuesEnabled", estateissuesShowOnSideMenu);
            Preferences.Set("barcodeScannerEnabled", barcodeScannerShowOnSideMenu);

            Preferences.Set("myProfileEnabled", myProfileInFlyout);
            Preferences.Set("MyAccessCodesEnabled", MyAccessCodesInFlyout);
            Preferences.Set("NotificationsEnabled", NotificationsInFlyout);
            Preferences.Set("NewslettersEnabled", NewslettersInFlyout);

            Preferences.Set("InfoEnabled", InfoInFlyout);
        }

        /// <summary>
        /// Replaces the whole main page with a new navigation stack rooted at LoginPage, so the
        /// shell and its flyout stop being shown.
        /// </summary>
        private async void OnMenuItemClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new NavigationPage(new LoginPage(1));
        }

        /// <summary>
        /// Relative route navigation to the Info page registered in the constructor.
        /// </summary>
        private async void Info(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("Info");
        }
    }
}
