/*
 * Page code-behind that builds the XAML-defined components and uses an event handler to stop the
 * loading indicator.
 */
using System;
using Syncfusion.SfPdfViewer.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace IxviNor.Views
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sender and event arguments are ignored, so any event with this signature can stop the
        /// indicator.
        /// </summary>
        private void StopLoading(object sender, EventArgs e)
        {
            loading.IsRunning = false;
        }
    }
}
