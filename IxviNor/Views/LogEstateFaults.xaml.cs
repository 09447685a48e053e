/*
 * Lets a resident report an estate fault by email. The constructor fills an estate picker from the
 * stored "EstateList" JSON and fills a fault-category picker from per-estate "MetaData{index}"
 * JSON, falling back to a fixed category list. The estate picker's SelectedIndex is the shared
 * key: getestateissuecontacts runs first, so a lone estate is preselected at index 0 before
 * categories are read, and Submit_Clicked reads the same key for the recipient emails. A photo
 * from Cam_Clicked is kept in Photo and attached on submit, and the current GPS position is added
 * to the body as a maps link.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media.Abstractions;
using Plugin.Media;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using System.Net.NetworkInformation;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogEstateFaults : ContentPage
    {
        

        public LogEstateFaults()
        {
            InitializeComponent();
            // Keeps the content inside the iOS safe area; this platform-specific setting only
            // applies on iOS.
            var page = On<iOS>();
            page.SetUseSafeArea(true);
            if (Preferences.Get("DarkMode", false) == true)
            {
                DarkModeChange();
            }

            // The order matters: loading estates first selects a single estate at index 0, so the
            // category lookup reads MetaData0. The nulls fill an event-handler signature whose
            // arguments are never read.
            getestateissuecontacts();
            getestateissueCategories(null,null);
        }

        /// <summary>
        /// Recolours the named XAML controls for dark mode. It is called from the constructor only,
        /// and no code here restores the light colours.
        /// </summary>
        private void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
            header.TextColor = Color.Gray;
            dropdown.TextColor = Color.Gray;
            picker.TextColor = Color.Gray;
            comments.TextColor = Color.Gray;
            comments.PlaceholderColor = Color.Gray;
            camlab.TextColor = Color.Gray;
        }

        public class minimumAppVersions
        {
            public string iOS { get; set; }
            public string Android { get; set; }

        }
        /// <summary>
        /// One estate entry from the stored "EstateList" JSON. Its name is shown in the estate
        /// picker and its id is saved under the FaultKW keys.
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

        public class EstateContactIssueInfo
        {
            public string name { get; set; }
            public string surname { get; set; }
            public string email { get; set; }
        }
        public class EstateIssuesCategoriesInfo
        {
            public string type { get; set; }
        }

        /// <summary>
        /// Shape of a MetaData{index} preference. Contact emails become the email recipients and
        /// category types fill the fault picker.
        /// </summary>
        public class MetaDataStructer
        {
            public List<EstateContactIssueInfo> estateIssuesContact { get; set; }
            public List<EstateIssuesCategoriesInfo> estateIssuesCategories { get; set; }
            public string error { get; set; }
        }
        /// <summary>
        /// Holds the latest result of Cam_Clicked; Submit_Clicked attaches it when it is not null.
        /// </summary>
        private MediaFile Photo;
        List<MyArray> EstateListsInfo = new List<MyArray>();

        /// <summary>
        /// Builds the fault list for the currently selected estate. Any exception, such as
        /// malformed JSON, is swallowed, and the picker keeps whatever items it had.
        /// </summary>
        private void getestateissueCategories(object sender, EventArgs e)
        {
            List<string> categories = new List<string>();

            try
            {
                // With several estates SelectedIndex is -1 before a choice, so this reads
                // "MetaData-1"; a single estate is selected at index 0. A missing key
                // returns "null", which fails the Contains check and falls back to the built-in
                // categories.
                string MetaDataJson = Preferences.Get("MetaData" + pickerEstate.SelectedIndex.ToString(), "null");

                // This is a plain substring test: any stored text that mentions the key is
                // deserialised, and anything else gets the fixed list below.
                if (MetaDataJson.Contains("estateIssuesCategories"))
                {
                    var MetaContactInfo = JsonConvert.DeserializeObject<MetaDataStructer>(MetaDataJson);

                    for (int x = 0; x < MetaContactInfo.estateIssuesCategories.Count; x ++)
                    {
                        categories.Add(MetaContactInfo.estateIssuesCategories[x].type);
                    }
                }
                else
                {
                    categories.Add("Plumbing Issue");
                    categories.Add("Electrical fault");
                    categories.Add("Fibre Related Issue");
                    categories.Add("Foliage/Overgrowth Report");
                    categories.Add("Parking Violation");
                    categories.Add("Facility Query");
                    categories.Add("General Query");
                    categories.Add("Other");
                }

                // The items source is replaced, not appended to, so each call drops the earlier
                // categories.
                picker.ItemsSource = categories;
            }
            catch (Exception c)
            { 
            }
        }

        /// <summary>
        /// Fills the estate picker and collapses each run of adjacent same-named entries into one
        /// item that carries the id of the run's last entry. For example, names A, A, B give A (id
        /// of entry 1, key FaultKW0) and B (id of entry 2, key FaultKW1), so each FaultKW index
        /// matches the item's picker index. Only adjacent repeats merge: A, B, A yields three
        /// items.
        /// </summary>
        private void getestateissuecontacts()
        {
            // The default value is not JSON, so with no stored list the deserialise call throws,
            // the catch swallows it and the picker stays empty.
            string Estateslist = Preferences.Get("EstateList", "SelectEstate");

            try
            {
                int k = 0;

                EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(Estateslist);
                
                for (int x = 0; x < EstateListsInfo.Count; x ++)
                {
                    // The last entry is always added because there is no following name to compare
                    // with. k is not incremented here because the loop ends.
                    if ( x == EstateListsInfo.Count - 1)
                    {
                        pickerEstate.Items.Add(EstateListsInfo[x].name);
                        Preferences.Set("FaultKW" + k.ToString(), EstateListsInfo[x].id);
                    }
                    else if (!EstateListsInfo[x].name.Equals(EstateListsInfo[x + 1].name))
                    {
                        pickerEstate.Items.Add(EstateListsInfo[x].name);
                        Preferences.Set("FaultKW" + k.ToString(), EstateListsInfo[x].id);
                        k++;
                    }
                }

                int Estatesize = pickerEstate.Items.Count;

                // With one estate the choice is made for the user: index 0 is selected and the
                // picker and its label are hidden, which also lets Submit_Clicked pass its estate
                // check. The unsuffixed FaultKW key gets the first raw entry's id.
                if (Estatesize == 1 || Estatesize == -1)
                {
                    pickerEstate.SelectedIndex = 0;
                    pickerEstate.IsVisible = false;
                    SelectEstateDrop.IsVisible = false;
                    Preferences.Set("FaultKW",EstateListsInfo[0].id);
                }

            }
            catch (Exception c)
            { }
        }

        private async void Home_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }

        /// <summary>
        /// Opens the rear camera and saves the capture to the album under EstateFaults, scaled so
        /// its larger side is at most 2000 pixels, at quality 75.
        /// </summary>
        private async void Cam_Clicked(object sender, EventArgs e)
        {
            var _mediaPicker = CrossMedia.Current;

            var options = new StoreCameraMediaOptions
            {
                Directory = "EstateFaults",
                SaveToAlbum = true,
                CompressionQuality = 75,
                CustomPhotoSize = 50,
                PhotoSize = PhotoSize.MaxWidthHeight,
                MaxWidthHeight = 2000,
                DefaultCamera = CameraDevice.Rear
            };

                var file = await _mediaPicker.TakePhotoAsync(options);

                // Photo is overwritten on every call, with null when no file comes back. After a
                // cancelled capture there is nothing to attach, while the button still shows the
                // earlier image.
                Photo = file;

            if (Photo != null)
            {
                CameraButton.Source = Photo.Path;
            }
        }

        /// <summary>
        /// Validates the choices, gets a location and opens the device mail composer filled in with
        /// the fault, comments, maps link and photo. The code only composes the email and does not
        /// send it.
        /// </summary>
        private async void Submit_Clicked(object sender, EventArgs e)
        {
            loading.IsRunning = true;
            try
            {

                // Recipients come from the same index-keyed MetaData entry as the categories.
                // Without a contact list the composer opens with no recipients.
                string keyword = Preferences.Get("MetaData" + pickerEstate.SelectedIndex.ToString(), "null");
                List<string> EmailContacts = new List<string>();


                if (keyword.Contains("estateIssuesContact"))
                {
                    var MetaContactInfo = JsonConvert.DeserializeObject<MetaDataStructer>(keyword);

                    for (int x = 0; x < MetaContactInfo.estateIssuesContact.Count; x++)
                    {
                        EmailContacts.Add(MetaContactInfo.estateIssuesContact[x].email);
                    }
                }


                // A hidden estate picker means a single estate was preselected, so only a visible,
                // unselected picker blocks the submit.
                if (picker.SelectedItem == null)
                {
                    await DisplayAlert("Please Select A Fault.", "No Fault Selected", "Okay");
                    loading.IsRunning = false;
                }
                else if ((pickerEstate.SelectedItem == null) && (pickerEstate.IsVisible == true))
                {
                    await DisplayAlert("Select Estate.", "You are registered to more than one estate, please select the estate the issue is related too.", "Okay");
                    loading.IsRunning = false;
                }
                else
                {
                    // Waits up to ten seconds for a best-accuracy fix. A null result throws on the
                    // next line and ends in the outer catch, which shows the exception message.
                    var mapslocation = await Geolocation.GetLocationAsync(new GeolocationRequest
                    {
                        DesiredAccuracy = GeolocationAccuracy.Best,
                        Timeout = TimeSpan.FromSeconds(10)
                    });
                        
                    string latlong = mapslocation.Latitude.ToString() + "," + mapslocation.Longitude.ToString();

                    char[] ab = latlong.ToCharArray();

                    string coordinates = String.Empty;
                    int commacount = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator == "," ? 0 : 1;

                    // The loop rebuilds "lat,long" for locales that write decimals with a comma.
                    // With commas as decimal separators, -26,1 and 28,05 give "-26,1,28,05": the
                    // first comma becomes ".", the second stays as the separator, any later comma
                    // becomes ".", giving "-26.1,28.05". With dot decimals the loop starts at the
                    // second state, so the single comma stays the separator.
                    for (int i = 0; i < latlong.Length; i++)
                    {
                        if (commacount == 0)
                        {
                            if (ab[i].Equals(','))
                            {
                                commacount++;
                                coordinates += ".";

                            }
                            else
                            {
                                coordinates += string.Format("{0}", ab[i]);
                            }
                        }
                        else if (commacount == 1)
                        {
                            if (ab[i].Equals(','))
                            {
                                commacount++;
                                coordinates += string.Format("{0}", ab[i]);
                            }
                            else
                            {
                                coordinates += string.Format("{0}", ab[i]);
                            }
                        }
                        else
                        {
                            if (ab[i].Equals(','))
                            {
                                coordinates += ".";
                            }
                            else
                            {
                                coordinates += string.Format("{0}", ab[i]);
                            }
                        }
                    }

                    // The q parameter makes the link open the maps site at the rebuilt lat,long
                    // pair.
                    coordinates = "https://maps.google.com/maps?q=" + coordinates;


                    try
                    {
                        var message = new EmailMessage
                        {
                            Subject = picker.SelectedItem.ToString(),
                            Body = comments.Text + "\r\n Fault Location: " + coordinates,
                            To = EmailContacts,
                        };

                        if (Photo != null)
                        {
                            message.Attachments.Add(new EmailAttachment(Photo.Path));
                        }

                        // The spinner is cleared before the composer opens, so it is not running
                        // while the mail app is in front.
                        loading.IsRunning = false;
                        await Email.ComposeAsync(message);
                    }
                    catch (FeatureNotSupportedException fbsEx)
                    {
                        // Email is not supported on this device
                        DisplayAlert("No Mail Client", "There is no mail client installed on the device, please install a mail client and try again.", "Okay");
                    }
                    catch (Exception ex)
                    {
                            // Any other compose failure gets a generic alert here and does not
                            // reach the outer catch.
                            await DisplayAlert("Oh No!", "Something went wrong, Please try again.", "OK");

                    }
                }

            }
            catch (Exception ex)
            {
                loading.IsRunning = false;
                // A host-resolution failure is sorted by pinging a public DNS address. Send is
                // synchronous with a two-second timeout, so the page waits that long at most. A
                // reply means the network works and the error is shown as generic; no reply is
                // reported as missing connectivity.
                if (ex.Message.Contains("Unable to resolve host"))
                {
                    Ping myPing = new Ping();

                    PingReply reply;

                    reply = myPing.Send("8.8.8.8", 2000);  //reply can be used for accessing any information of ping

                    if (reply.Status == IPStatus.Success) //check the status is successful [or] not
                    {
                        await DisplayAlert("Oh No!", "Something went wrong, Please try again.", "OK");
                    }
                    else
                    {
                        // The bool from this two-button alert is discarded, so either button only
                        // closes it.
                        await DisplayAlert("Alert", "The device doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }
                else
                {
                    // Any other error shows its raw message, such as the null-location exception
                    // from the geolocation step.
                    await DisplayAlert("Alert", ex.Message, "CANCEl", "OK");
                }


            }

        }
    }
}
