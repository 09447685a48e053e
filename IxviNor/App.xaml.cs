/*
 * Sets up the app at launch: it registers the Syncfusion license, loads the XAML resources,
 * registers MockDataStore with DependencyService and shows LoginPage as the first page. It then
 * picks a OneSignal app id by comparing the installed package name against a fixed list,
 * initializes push notifications with that id, and asks the user for notification permission. The
 * lifecycle overrides are empty.
 */
using System;
using IxviNor.Services;
using IxviNor.Views;
using OneSignalSDK.Xamarin;
using Syncfusion.Licensing;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: ExportFont("SitkaSmall-Semibold.ttc")]
[assembly: ExportFont("Candara-Bold.ttf")]
[assembly: ExportFont("Poppins-Bold.ttf")]
[assembly: ExportFont("Poppins-Medium.ttf")]
[assembly: ExportFont("Poppins-Regular.ttf")]
[assembly: ExportFont("font_awesome_5_brands.otf")]
[assembly: ExportFont("font_awesome_5_free_solid.otf")]
namespace IxviNor
{
    public partial class App : Application
    {
        public App()
        {
            // The license is registered before InitializeComponent so that it is in place before
            // any Syncfusion control is built from XAML.
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            InitializeComponent();

            DependencyService.Register<MockDataStore>();
            MainPage = new LoginPage();
            // string.Equals is an ordinal, case-sensitive match. If no name matches, OneSignal is
            // never initialized here, but the permission prompt below still runs.
            if (AppInfo.PackageName.Equals("com.example.solnetro"))
            {
                OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID_1");
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.estate1"))
            {
                OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID_2");
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.estate2"))
            {
                OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID_3");
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.estate3"))
            {
                OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID_4");
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.estate4"))
            {
                OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID_5");
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.estate5"))
            {
                OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID_6");
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.estate6"))
            {
                OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID_7");
            }
            else if (AppInfo.PackageName.Equals("com.solnetro.estate7"))
            {
                OneSignal.Default.Initialize("YOUR_ONESIGNAL_APP_ID_8");
            }
            // This runs after the branch chain, whichever package name matched.
            OneSignal.Default.PromptForPushNotificationsWithUserResponse();
        }

        protected override void OnStart()
        {
         
        }

        protected override void OnSleep()
        {
       
        }

        protected override void OnResume()
        {
        }
    }
}
