/*
 * Builds a page of buttons, one per code type saved in preferences, and hands the chosen type on
 * to the next page. The constructor reads a count and, for each index, a description and a
 * keyword, then makes a button with a colour and an icon. Exit mode turns the header and buttons
 * red instead of blue. A click saves the button's keyword and then goes to one of two routes,
 * depending on the exit flag.
 */
using Syncfusion.Licensing;
using System;
using System.Reflection;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CodeType : ContentPage
    {
        public Color BackGroundColour;
        /// <summary>
        /// Read once when the page is built and used for the colours; the click handler reads the
        /// flag again.
        /// </summary>
        public bool IsExit = Preferences.Get("IsExit", false);
        public CodeType()
        {
            InitializeComponent();
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            if (Preferences.Get("DarkMode", false))
            {
                DarkModeChange();
            }
            if (IsExit == true)
            {
                // In exit mode the header and its image share the red used for the buttons.
                BackGroundColour = Color.FromHex("#a72e2f");
                Header.BackgroundColor = Color.FromHex("#a72e2f");
                HeaderImage.BackgroundColor = Color.FromHex("#a72e2f");
            }
            int number = Preferences.Get("number", 0);
            // The loop runs exactly "number" times, for example 3 gives suffixes 0, 1 and 2; a
            // count of zero or less adds no buttons.
            for (int counter = 0; counter <= number - 1; counter++)
            {
                BackGroundColour = Color.FromHex("#0077c0");
                if (IsExit == true)
                {
                    BackGroundColour = Color.FromHex("#a72e2f");
                }
                string desc = Preferences.Get("CodeTypeDescription" + counter.ToString(), "CodeTypeDescription");
                // A missing keyword falls back to the same default text as a missing description.
                string kw = Preferences.Get("KW" + counter.ToString(), "CodeTypeDescription");
                // StyleId holds the keyword, so the click handler can read it back from the
                // sender.
                Button btn1 = new Button
                {
                    Text = desc,
                    FontSize = 20,
                    StyleId = kw,
                    BackgroundColor = BackGroundColour,
                    TextColor = Color.White,
                    CornerRadius = 20,
                    Margin = new Thickness(10, 0, 10, 0)
                };
                btn1.Clicked += OnDynamicBtnClicked;
                Assembly imageAssembly = typeof(ImageResourceExtension).GetTypeInfo().Assembly;
                // The matches ignore case and the first one wins, so "Taxi delivery" gets the taxi
                // icon; text that matches nothing gets the visitor icon.
                if (desc.ToLower().Contains("contractor"))
                {
                    btn1.ImageSource = ImageSource.FromResource("IxviNor.Images.contractor.png", imageAssembly);
                }
                else if (desc.ToLower().Contains("visitor"))
                {
                    btn1.ImageSource = ImageSource.FromResource("IxviNor.Images.visitor.png", imageAssembly);
                }
                else if (desc.ToLower().Contains("taxi"))
                {
                    btn1.ImageSource = ImageSource.FromResource("IxviNor.Images.taxi.png", imageAssembly);
                }
                else if (desc.ToLower().Contains("delivery"))
                {
                    btn1.ImageSource = ImageSource.FromResource("IxviNor.Images.delivery.png", imageAssembly);
                }
                else {
                    btn1.ImageSource = ImageSource.FromResource("IxviNor.Images.visitor.png", imageAssembly);
                }
                MyButtons.Children.Add(btn1);
            }
        }

        private void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
        }
        async void OnDynamicBtnClicked(object sender, EventArgs e)
        {
            string kw = (sender as Button).StyleId;
            // Reading the preference here means its value at click time picks the route, not the
            // value the page was built with.
            bool IsExit = Preferences.Get("IsExit", false);
            // Saved before navigating, so the next page can read the chosen keyword.
            Preferences.Set("SignleEstateKW", kw);
            if (IsExit == true)
            {
                await Shell.Current.GoToAsync("CodeDisplayExit");
            }
            else
            {
                await Shell.Current.GoToAsync("EntryExitCodePage");
            }
        }

        async void Home_Clicked(object sender, EventArgs e)
        {
            // A route starting with "///" is absolute, so it replaces the Shell navigation stack
            // instead of pushing onto it.
            await Shell.Current.GoToAsync("///HomePage");
        }

    }
}
