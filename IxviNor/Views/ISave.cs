using System.IO;

namespace IxviNor.Views
{
    /// <summary>
    /// Implemented by each platform: saves the file in the app's storage, sends its path on the
    /// "PDFData" message and shows it.
    /// </summary>
    public interface ISave
    {
        void SaveAndView(string filename, string contentType, MemoryStream stream);
    }
}
