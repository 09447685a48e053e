// Stand-in for Syncfusion.SfPdfViewer.XForms (a renderer is not rebuilt here): the view reads the
// document with PdfPig and keeps its page count and each page's text for the phone stand-in's
// screen. No licence key is valid, so the viewer carries Syncfusion's trial message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syncfusion.Licensing;
using Xamarin.Forms;

namespace Syncfusion.SfPdfViewer.XForms
{
    public class SfPdfViewer : View
    {
        public static readonly BindableProperty InputFileStreamProperty = BindableProperty.Create(
            nameof(InputFileStream), typeof(Stream), typeof(SfPdfViewer),
            propertyChanged: (bindable, oldValue, newValue) => ((SfPdfViewer)bindable).Load((Stream)newValue));

        public Stream InputFileStream
        {
            get => (Stream)GetValue(InputFileStreamProperty);
            set => SetValue(InputFileStreamProperty, value);
        }

        public bool IsPasswordViewEnabled { get; set; } = true;

        public event EventHandler DocumentLoaded;

        /// <summary>Each page's text, in order; empty until a document has loaded.</summary>
        public IReadOnlyList<string> PageTexts { get; private set; } = new string[0];

        public string LicenceMessage => SyncfusionLicenseProvider.IsLicensed ? null : SyncfusionLicenseProvider.TrialMessage;

        public void LoadDocumentFromStorage(string filePath) => Load(File.OpenRead(filePath));

        void Load(Stream stream)
        {
            if (stream == null)
                return;
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                using (var document = UglyToad.PdfPig.PdfDocument.Open(copy.ToArray()))
                    PageTexts = document.GetPages().Select(page => page.Text).ToList();
            }
            OnPropertyChanged(nameof(PageTexts));
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
