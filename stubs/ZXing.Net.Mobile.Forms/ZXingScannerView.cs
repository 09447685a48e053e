// Stand-in for ZXing.Net.Mobile.Forms' scanner view, a camera device: it holds whether it analyses,
// the options it was handed and its torch; the phone stand-in shows them.
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public bool IsAnalyzing { get; set; }
        public object Options { get; set; }
        public bool IsTorchOn { get; set; }
    }
}
