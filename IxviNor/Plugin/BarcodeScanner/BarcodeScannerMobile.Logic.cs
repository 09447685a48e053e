using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Plugin.BarcodeScanner
{
    public partial class BarcodeScannerMobile
    {
        /// <summary>
        /// Fades the control out and stops analysing; the delay is read when the hide starts.
        /// </summary>
        public async void Hide(Func<int?> delay)
        {
            ZxingScannerView.IsAnalyzing = false;
            await Task.Delay(delay() ?? 0);
            await this.FadeTo(0, ANIMATION_LENGTH);
            IsVisible = false;
        }

        /// <summary>
        /// Shows the control again after the given milliseconds.
        /// </summary>
        public async Task TimerActivation(int milliseconds)
        {
            await Task.Delay(milliseconds);
            IsVisible = true;
            await this.FadeTo(1, ANIMATION_LENGTH);
        }

        /// <summary>
        /// Starts analysing again.
        /// </summary>
        public Task RelActivation()
        {
            ZxingScannerView.IsAnalyzing = true;
            return Task.CompletedTask;
        }

        void ApplyTestShadows()
        {
            foreach (var label in new[] { TopLabel, BottomLabel, AnalyzingOptionsLabel })
            {
                label.BackgroundColor = Color.FromRgba(0, 0, 0, 0.5);
            }
        }

        void CancelButton_Clicked(object sender, EventArgs e) => Cancel();

        void FlashButton_Clicked(object sender, EventArgs e) => ZxingScannerView.IsTorchOn = !ZxingScannerView.IsTorchOn;
    }

    /// <summary>
    /// The scanner's options. ApplyDefaults fills what is unset.
    /// </summary>
    public class MobileBarcodeScanningOptions
    {
        public List<ZXing.BarcodeFormat> TryHarderFormats { get; set; }

        /// <summary>Milliseconds before analysing starts.</summary>
        public int? InitialDelayBeforeAnalyzing { get; set; }

        public void ApplyDefaults()
        {
            if (TryHarderFormats == null)
                TryHarderFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE };
            if (InitialDelayBeforeAnalyzing == null)
                InitialDelayBeforeAnalyzing = 300;
        }
    }
}

namespace Plugin.BarcodeScanner
{
    static class BindingExtensions
    {
        /// <summary>
        /// Binds the property to the path on the given source, whatever the BindingContext is.
        /// </summary>
        public static void SetBinding(this BindableObject self, BindableProperty property, string path, object source) =>
            self.SetBinding(property, new Binding(path, source: source));
    }
}
