// Stand-in for BarcodeScanner.XF (GoogleVisionBarCodeScanner), a camera device: the phone stand-in
// makes a visible CameraView see a barcode's text (Sees), which raises OnDetected as the camera would.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GoogleVisionBarCodeScanner
{
    public class BarcodeResult
    {
        public string DisplayValue { get; set; }
    }

    public class OnDetectedEventArg : EventArgs
    {
        public List<BarcodeResult> BarcodeResults { get; set; }
    }

    public class CameraView : View
    {
        public event EventHandler<OnDetectedEventArg> OnDetected;

        public bool DefaultTorchOn { get; set; }
        public bool VibrationOnDetected { get; set; }
        public bool AutoStartScanning { get; set; }
        public float RequestedFPS { get; set; }

        /// <summary>The camera sees a barcode holding this text.</summary>
        public void Sees(string text)
        {
            if (VibrationOnDetected)
                Devices.Use("vibrator", "buzz");
            OnDetected?.Invoke(this, new OnDetectedEventArg { BarcodeResults = new List<BarcodeResult> { new BarcodeResult { DisplayValue = text } } });
        }
    }

    public static class Methods
    {
        static bool torchOn;

        public static async Task<bool> AskForRequiredPermission() =>
            await Permissions.RequestAsync<Permissions.Camera>() == PermissionStatus.Granted;

        public static void ToggleFlashlight()
        {
            torchOn = !torchOn;
            Devices.Use("torch", torchOn ? "on" : "off");
        }

        public static bool IsTorchOn() => torchOn;
    }
}
