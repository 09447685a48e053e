/*
 * Lists estate names read from a JSON array kept in preferences and, when one is picked, writes
 * that estate's entries back into preferences before navigating on. The constructor applies
 * dark-mode and exit-mode styling and binds the list view to a shared observable collection.
 * OnAppearing clears and refills that collection through GetEstates each time the page shows.
 * Selecting an item passes its name to Showall, which stores indexed description and id keys plus
 * a count, then picks the next route by that count. The search bar swaps the view's source between
 * the full collection and a filtered sequence.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class SelectEstate : ContentPage
    {
        /// <summary>
        /// Shared list of estates. The constructor binds it to the view, OnAppearing empties it and
        /// GetEstates refills it, and the search filter reads from it.
        /// </summary>
        ObservableCollection<Estate> estates = new ObservableCollection<Estate>();
        /// <summary>
        /// Set in the constructor before OnAppearing runs, so every Estate built by GetEstates
        /// takes the colour chosen for the current exit or entry mode.
        /// </summary>
        public Color TextColour;
        public SelectEstate()
        {
            InitializeComponent();

            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            if (Preferences.Get("DarkMode", false))
            {
                DarkModeChange();

            }

            if (Preferences.Get("IsExit", false))
            {
                TextColour = Color.FromHex("#b33434");
                Header.BackgroundColor = Color.FromHex("#a72e2f");
                HeaderImage.BackgroundColor = Color.FromHex("#a72e2f");

            }
            else
            {
                TextColour = Color.FromHex("#0E75BD");
            }

            // Because the collection is observable, items added later by GetEstates appear in the
            // view without rebinding.
            EstateView.ItemsSource = estates;

        }

        private void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
            Search.BackgroundColor = Color.FromHex("#262626");
            Search.TextColor = Color.FromHex("#0E75BD");
            Search.PlaceholderColor = Color.FromHex("#0E75BD");

        }

        /// <summary>
        /// On iOS the whole shell is replaced with a new one. Elsewhere the absolute "///" route
        /// resets the Shell navigation stack to HomePage.
        /// </summary>
        async void Home_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Device.RuntimePlatform == Device.iOS)

                App.Current.MainPage = new AppShell();

            else
                await Shell.Current.GoToAsync("///HomePage");
        }

        void OnSelectedItem(object sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared this is null, so Showall receives a null name and
            // matches no entries.
            var estate = e.CurrentSelection.FirstOrDefault() as Estate;
            var Estatename = estate?.EstateName;

            Showall(Estatename);
        }


        /// <summary>
        /// Matches every entry with this name, not only adjacent ones. For names A, B, A with check
        /// "A", it writes CodeTypeDescription0/KW0 and CodeTypeDescription1/KW1, sets
        /// SignleEstateKW from the first match, and sets number to 2.
        /// </summary>
        async void Showall(string check)
        {
            string JsonList = Preferences.Get("EstateList", "SelectEstate");

            List<MyArray> EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(JsonList);

            int total = 0;
            for (int i = 0; i < EstateListsInfo.Count; i++)
            {

                if (EstateListsInfo[i].name.Equals(check))
                {
                    Preferences.Set("CodeTypeDescription" + total.ToString(), EstateListsInfo[i].description);
                    Preferences.Set("KW" + total.ToString(), EstateListsInfo[i].id);
                    total++;

                    // This is true only on the first match, so SignleEstateKW always holds the id
                    // of the earliest matching entry.
                    if (total == 1)
                    {
                        Preferences.Set("SignleEstateKW", EstateListsInfo[i].id);
                    }
                }

            }

            // Keys with indexes at or above this count may remain from an earlier selection. The
            // count marks how many of the indexed keys belong to this one.
            Preferences.Set("number", total);

            if (Preferences.Get("IsExit", false))
            {
                // Exactly one match goes straight to a code page. Zero or several matches go to
                // CodeType.
                if (total == 1)
                {
                    await Shell.Current.GoToAsync("CodeDisplayExit");
                }
                else
                {
                    await Shell.Current.GoToAsync("CodeType");
                }
            }

            else
            {
                if (total == 1)
                {
                    await Shell.Current.GoToAsync("EntryExitCodePage");
                }
                else
                {
                    await Shell.Current.GoToAsync("CodeType");
                }

            }
        }

        protected override void OnAppearing()
        {
            // Clearing first keeps the list from gaining a second copy of every estate each time
            // the page reappears.
            estates.Clear();
            GetEstates();
        }

        //This Method iterates over the Json file and Gets the Estate Names.
        public ObservableCollection<Estate> Estates { get => estates; }

        /// <summary>
        /// A name is added only when it differs from the next entry or is the last entry, so each
        /// run of adjacent equal names becomes one item. A, A, B gives A and B, while A, B, A gives
        /// A, B, A.
        /// </summary>
        public void GetEstates()
        {
            // When no EstateList is stored, the fallback string is not JSON, so deserialization
            // throws and the catch below handles it.
            string JsonList = Preferences.Get("EstateList", "SelectEstate");

            try
            {
                List<MyArray> EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(JsonList);

                bool IsExit = Preferences.Get("IsExit", false);
               
                for (int i = 0; i < EstateListsInfo.Count; i++)
                {
                    if (IsExit)
                    {
                        if (i == EstateListsInfo.Count - 1)
                        {
                            estates.Add(new Estate
                            {
                                EstateName = EstateListsInfo[i].name,
                                EstatesColour = TextColour
                            });
                        }
                        else if (!EstateListsInfo[i].name.Equals(EstateListsInfo[i + 1].name))
                        {
                            estates.Add(new Estate
                            {
                                EstateName = EstateListsInfo[i].name,
                                EstatesColour = TextColour
                            });
                        }
                    }
                    else
                    {
                        if (i == EstateListsInfo.Count - 1)
                        {
                            estates.Add(new Estate
                            {
                                EstateName = EstateListsInfo[i].name,
                                EstatesColour = TextColour
                            });
                        }
                        else if (!EstateListsInfo[i].name.Equals(EstateListsInfo[i + 1].name))
                        {
                            estates.Add(new Estate
                            {
                                EstateName = EstateListsInfo[i].name,
                                EstatesColour = TextColour
                            });
                        }
                    }
                }

                // The search bar is shown only when at least five distinct estates are listed.
                if (estates.Count >= 5)
                {
                    Search.IsVisible = true;
                }
            }

            catch (Exception ex)
            {
                if (ex.Message.Contains("Unable to resolve host"))
                {
                    Ping NetworkTest = new Ping();
                    var networkacces = NetworkTest.Send("8.8.8.8", 2000).Status;
                }
            }
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                // An empty search restores the full shared collection.
                EstateView.ItemsSource = estates;
            }
            else
            {
                // Matching is a case-insensitive prefix test on the estate name, so "pr" matches
                // "EstateListsInfo" but "air" does not. The view then shows this filtered result instead
                // of the shared collection.
                EstateView.ItemsSource = estates.Where(x => x.EstateName.ToLower().StartsWith(e.NewTextValue.ToLower()));
            }

        }



        /// <summary>
        /// One row of the list. GetEstates sets only EstateName and EstatesColour.
        /// </summary>
        public class Estate
        {
            public string AllEstates { get; set; }
            public string EstateName { get; set; }
            public Color EstatesColour { get; set; }


        }

        public class minimumAppVersions
        {
            public string iOS { get; set; }
            public string Android { get; set; }
        }

        /// <summary>
        /// Shape of each element in the stored JSON array. Entries sharing a name are grouped under
        /// one estate, with id and description copied into preferences by Showall.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            public string keyword { get; set; }
            public string name { get; set; }
            public string description { get; set; }

            public minimumAppVersions MinimumAppVersions { get; set; }

        }

        public class EstateLists
        {
            public List<MyArray> Esates { get; set; }
        }


    }

}
