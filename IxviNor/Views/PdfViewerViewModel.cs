/*
 * Fetches a PDF into memory for a bound viewer, starting from the constructor. LoadDocument is
 * async void, so the object is returned before the bytes arrive. Setting PdfDocumentStream
 * afterwards raises PropertyChanged, so the binding picks up the document.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using Xamarin.Essentials;

namespace IxviNor.Views
{
    /// <summary>
    /// Downloads the PDF at "NewsletterURL" for the viewer on MainPage.
    /// </summary>
    public class PdfViewerViewModel : INotifyPropertyChanged
    {
        private Stream pdfDocumentStream;

        public event PropertyChangedEventHandler PropertyChanged;

        public Stream PdfDocumentStream
        {
            get => pdfDocumentStream;
            set
            {
                pdfDocumentStream = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PdfDocumentStream)));
            }
        }

        public PdfViewerViewModel()
        {
            LoadDocument();
        }

        private async void LoadDocument()
        {
            try
            {
                HttpClient client = new HttpClient();
                // Uses the link News stores; without it a fixed manual is loaded. Trim drops stray
                // spaces around the link.
                string url = Preferences.Get("NewsletterURL", "https://files.example/app-manual.pdf");
                byte[] data = await client.GetByteArrayAsync(url.Trim());
                PdfDocumentStream = new MemoryStream(data);
            }
            catch (System.Exception e)
            {
                // On failure the stream stays null and the user is shown nothing.
                System.Diagnostics.Debug.WriteLine("PDF download error :" + e);
            }
        }
    }
}
