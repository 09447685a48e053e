/*
 * A page that hosts the BarcodeScanner control and pops itself off the modal stack when the
 * control's cancel button is clicked. It widens the formats scanned with extra effort to ITF,
 * UPC-E, QR and Data Matrix. ShowAfterDelay waits for the page animation time before activating
 * the scanner in two awaited steps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Plugin.BarcodeScanner
{
    public partial class BarcodeScannerMobileView : ContentPage
    {
        #region Config
        const int _animationTime = 500;
        #endregion
        public BarcodeScannerMobileView()
        {
            InitializeComponent();

            BarcodeScanner.CancelButtonClicked += BarcodeScanner_CancelButtonClicked;

            // This needs Options to be non-null already when the constructor runs.
            BarcodeScanner.Options.TryHarderFormats = new List<ZXing.BarcodeFormat>()
            {
                ZXing.BarcodeFormat.ITF,
                ZXing.BarcodeFormat.UPC_E,
                ZXing.BarcodeFormat.QR_CODE,
                ZXing.BarcodeFormat.DATA_MATRIX
            };


        }

        /// <summary>
        /// Because this is async void, callers cannot await it or catch its exceptions.
        /// </summary>
        public async void ShowAfterDelay()
        {
            await Task.Delay(_animationTime);

            await BarcodeScanner.TimerActivation(_animationTime);

            await BarcodeScanner.RelActivation();

        }

        #region UI Events
        private async void BarcodeScanner_CancelButtonClicked(object sender, EventArgs e)
        {

            // This closes the top modal page, which assumes this page was pushed modally.
            await Navigation.PopModalAsync(true);
        }
        #endregion

       
    }
}
