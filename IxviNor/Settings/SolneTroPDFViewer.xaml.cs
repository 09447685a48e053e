/*
 * A page that loads a PDF from device storage into a Syncfusion viewer, labels it with the file
 * name, and goes back through Shell when tapped.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxviNor.Settings
{
    public partial class SolneTroPDFViewer : ContentPage
    {
        public SolneTroPDFViewer(string fileName)
        {
            var license = "YOUR_SYNCFUSION_LICENSE_KEY";

            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(license);
            InitializeComponent();

            // A null or empty name leaves the viewer empty and the label unchanged.
            if (!string.IsNullOrEmpty(fileName))
            {
                pdfViewerControl.LoadDocumentFromStorage(fileName);
                PDFViewerLabel.Text = fileName;
            }
          
        }

        async void Handle_Tapped(object sender, EventArgs e)
        {
           // ".." navigates one level back in the Shell stack, animated.
           await Xamarin.Forms.Shell.Current.GoToAsync("..", true);
        }

     
    }
}
