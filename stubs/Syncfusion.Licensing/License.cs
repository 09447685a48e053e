// Stand-in for Syncfusion.Licensing: no key is valid here, so the Syncfusion stand-ins keep their
// trial message (the viewer shows it, written PDFs carry the trial line).
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public const string TrialMessage = "Syncfusion trial: this app has no valid Syncfusion licence key.";

        public static bool IsLicensed => false;

        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
