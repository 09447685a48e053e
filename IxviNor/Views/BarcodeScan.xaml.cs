/*
 * A gate-access scanner page: a detected barcode with an access payload becomes a request to open
 * that gate. CameraView_OnDetected joins the barcode text and finds the panel's metadata in
 * Preferences. On a miss it fetches and caches it; on a hit it refreshes the cache in the
 * background. CheckPanelMeta either calls OpenGate at once or, when the panel's GPS check is
 * active, parses the gate coordinates and starts CompareLocation. CompareLocation polls every half
 * second until the fix kept current by GetLocation lies within the fence range. The shared Run
 * flag stops both loops, and GetLocation then navigates to the home page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

using GoogleVisionBarCodeScanner;

using Newtonsoft.Json;

using Plugin.SimpleAudioPlayer;

using Rg.Plugins.Popup.Services;

using Syncfusion.Pdf;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BarcodeScan : ContentPage
    {
        /// <summary>
        /// Shape of the gate barcode's JSON. Only payloads holding "type":"access" get this far,
        /// and panel and lane pick the metadata and build the access request.
        /// </summary>
        public class BarcodeData
        {
            public string type { get; set; }
            public string panel { get; set; }
            public string lane { get; set; }
        }
        /// <summary>
        /// Part of the panel metadata returned by the panel endpoint and cached in Preferences
        /// under the panel id; only gps is read from it.
        /// </summary>
        public class PanelArray
        {
            public string name { get; set; }
            public string estate { get; set; }
            public geoLocationSettings gps { get; set; }
        }
        /// <summary>
        /// location holds latitude and longitude as text split at the first comma, and fenceRange
        /// is compared with a distance in meters.
        /// </summary>
        public class geoLocationSettings
        {
            /// <summary>
            /// This is nullable, so a missing field deserializes as null. CheckPanelMeta judges
            /// activeness from the raw JSON text, not from this property.
            /// </summary>
            public Nullable<bool> active { get; set; }
            public string location { get; set; }
            public double fenceRange { get; set; }
        }


        /// <summary>
        /// Latest fix, written by GetLocation and read by CompareLocation. FoundLocation is only
        /// ever set to true, at the first fix.
        /// </summary>
        Location Devicelocation;
        /// <summary>
        /// Stop flag shared by both polling loops. Home_Clicked, a granted access or a missing
        /// profile clears it, and OnAppearing sets it again.
        /// </summary>
        bool Run = true;
        double FenceRange;
        bool FoundLocation;


        /// <summary>
        /// Panel and Lane are copied from the last accepted barcode, so OpenGate builds its request
        /// from them even when CompareLocation calls it later.
        /// </summary>
        string Panel;
        string Lane;


        ///-------------------
        /// This is the barcode scan view.
        /// when barcode data has been detected you need to check if the gate requires
        /// gps data.  if it does, then collect the gps data. once you have the gps
        /// location, the app needs to make array to compare where the device is to where
        /// the gate is
        ///-------------------
        public BarcodeScan()
        {
            InitializeComponent();

            if (Device.RuntimePlatform == "iOS")
            {
                loading.Scale = 2.9;
            }


            On<iOS>().SetUseSafeArea(true);
            // Not awaited: the constructor returns at once while the polling loop keeps going as
            // long as Run stays true.
            GetLocation();
        }

        protected override void OnAppearing()
        {
            // The side menu's entry shows the same page each time: once its location loop has
            // ended, set it going again as the constructor does.
            if (!Run)
            {
                Run = true;
                GetLocation();
            }
        }

        async void Home_Clicked(object sender, EventArgs e)
        {
            // Clearing Run ends CompareLocation, and GetLocation leaves its loop after its current
            // wait; that exit performs the navigation home.
            Run = false;
        }


        private async void CameraView_OnDetected(object sender, OnDetectedEventArg e)
        {

            try
            {
                // loadHomePage is false here, so the beep does not stop the loops.
                PlayAudio("beep.mp3", false);
                List<BarcodeResult> QRInfo = e.BarcodeResults;
                string QRData = string.Empty;
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");


                for (int i = 0; i < QRInfo.Count; i++)
                {
                    QRData = QRData + QRInfo[i].DisplayValue + Environment.NewLine;
                }
                // This is an exact text match, so a payload with spaces around the colon is
                // rejected. The alert is not awaited and the handler returns at once.
                if (QRData.Contains("\"type\":\"access\"") == false)
                {
                    DisplayAlert("Incorrect Barcode", "Please scan the SolneTro gate barcode.", "Okay");
                    return;
                }

                BarcodeData BarcodeInfo = JsonConvert.DeserializeObject<BarcodeData>(QRData);


                // The panel id itself is the Preferences key, and the fallback text "null" marks a
                // cache miss.
                var PanelMeta = Preferences.Get(BarcodeInfo.panel, "null");


                if (PanelMeta.Equals("null"))
                {

                    // On a cache miss the metadata is fetched, and it is stored only on a success
                    // status, so an error body never enters the cache.
                    HttpResponseMessage PanelResult = await client.GetAsync("https://api.example/api2/access/panel/" + BarcodeInfo.panel);
                    string Result = await PanelResult.Content.ReadAsStringAsync();


                    if (PanelResult.IsSuccessStatusCode == true)
                    {
                        Preferences.Set(BarcodeInfo.panel, Result);
                        Lane = BarcodeInfo.lane;
                        Panel = BarcodeInfo.panel;
                        CheckPanelMeta(Result);
                        return;
                    }
                    else
                    {
                        DisplayAlert("Communication Error", "The server could not be reached", "Okay");
                        return;
                    }
                }
                else
                {
                    Lane = BarcodeInfo.lane;
                    Panel = BarcodeInfo.panel;
                    // On a cache hit the cached copy is used right away. The background refresh
                    // only affects the next scan of this panel.
                    var task = Task.Run(() => { return UpdateGateInfo(BarcodeInfo.panel); });

                    CheckPanelMeta(PanelMeta);
                    return;
                }

            }

            catch (Exception ex)
            {

                loading.IsRunning = false;
                DisplayAlert("Error", ex.Message, "Okay");
                // For a host-resolution failure, a ping with a two-second timeout tells a device
                // with no network apart from a server that did not answer.
                if (ex.Message.Contains("Unable to resolve host"))
                {

                    Ping myPing = new Ping();
                    var pingreply = myPing.Send("8.8.8.8", 2000);

                    if (pingreply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        await DisplayAlert("No Response", "The server did not respond in a timely fashion, this could indicate a network issue.", "OK");
                    }
                    else
                    {
                        await DisplayAlert("No Response", "The device doesn't have a network connection", "OK");
                    }
                  
                }

                if (ex.Message.Contains("Internal Server Error"))
                {
                    await DisplayAlert("No Response", "The server did not respond in a timely fashion, this could indicate a network issue.", "OK");
                }
            }
        }

        async void CheckPanelMeta(string PanelMeta)
        {
            // GPS checking happens only when the JSON holds "gps":{"active":true exactly as
            // written, with no spaces. Anything else, including a missing gps object, opens the
            // gate directly.
            if (PanelMeta.Contains("\"gps\":{\"active\":true"))
            {
                var PanelInfo = JsonConvert.DeserializeObject<PanelArray>(PanelMeta);

                char[] GateLocationData = PanelInfo.gps.location.ToCharArray();
                string LatitudeText = string.Empty;
                string LongitudeText= string.Empty;
                bool switcher = true;
                for (int i = 0; i< GateLocationData.Length; i++)
                {
                    if (switcher == true)
                    {
                        if (GateLocationData[i].Equals(','))
                        {
                            switcher = false;
                        } else if (GateLocationData[i].Equals('.'))
                        {
                            LatitudeText = LatitudeText + NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                        } else
                        {
                            LatitudeText = LatitudeText + string.Format("{0}", GateLocationData[i]);
                        }
                    }
                    else
                    {
                        if (GateLocationData[i].Equals('.'))
                        {
                            LongitudeText = LongitudeText + NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                        }
                        else
                        {
                            LongitudeText = LongitudeText + string.Format("{0}", GateLocationData[i]);
                        }
                    }
                }

                double Latitude = Convert.ToDouble(LatitudeText);
                double Longitude = Convert.ToDouble(LongitudeText);
               
                
                Location GateLocation = new Location(Latitude, Longitude);
                // FenceRange is in meters, the unit CompareLocation compares it with.
                FenceRange = PanelInfo.gps.fenceRange;
                // Not awaited: the comparison keeps polling on its own until the device is in
                // range or Run clears.
                CompareLocation(GateLocation);
            }
            else
            {
                OpenGate();
            }


        }


        async void OpenGate()
        {

            // When no UserName is stored, the fallback text itself is sent as the username path
            // segment.
            var Username = Preferences.Get("UserName", "No password saved for this account");
            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");


            string AccessResult;
            try
            {
                HttpResponseMessage result = await client.GetAsync("https://api.example/api2/access/access/" + Username + "/" + Panel + "/" + Lane);
                AccessResult = await result.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "Okay");
                return;
            }


            // The reply is sorted by substring. A true result plays the granted sound through
            // PlayAudio, which clears Run and so leads back to the home page.
            if (AccessResult.Contains("\"result\":true"))
            {
                PlayAudio("Access-Granted.mp3", true);
            }
            else if (AccessResult.Contains("Cannot locate resident"))
            {
                await DisplayAlert("No Profile Found", "Please contact your estate HOA/management. A device profile has not been found for this gate.", "Okay");
                // Clearing Run ends both loops and sends the user home. The not-permitted branch
                // leaves them running.
                Run = false;
            }
            else if (AccessResult.Contains("Resident not permitted"))
            {
                await DisplayAlert("App Access Not Allowed", "Please contact your estate HOA/management. Your device profile is not permitted to use the app scan feature.", "Okay");
            }
            else
            {
                await DisplayAlert("Gate panel failed to open", "The gate failed to open, retrying.", "Okay");
                // Any other reply shows this alert and, once it is dismissed, sends the same
                // request again. This repeats until one of the recognized replies arrives.
                OpenGate();

            }

        }

        Stream GetStreamFromFile(string filename)
        {
            var assembly = typeof(App).GetTypeInfo().Assembly;


            // Looks up the embedded resource named "IxviNor." followed by the file name, for
            // example "IxviNor.beep.mp3".
            var stream = assembly.GetManifestResourceStream("IxviNor." + filename);


            return stream;
        }

        public async Task<object> CompareLocation(Location GateLocation)
        {
            bool runloop = true;
            // Both flags must hold. runloop clears on reaching range, so one comparison run calls
            // OpenGate only once.
            while (runloop && Run)
            {
                // Until GetLocation has a first fix, the loop only waits.
                if (FoundLocation)
                {

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        LocationLabel.Text = "Checking distance from gate started. " ;

                    });

                    // The distance is computed in miles and then converted. For example, 0.01
                    // miles is about 16 meters: that opens the gate against a fence range of 20
                    // but shows "16 Meters away." against 10.
                    double distanceInMiles = Location.CalculateDistance(GateLocation, Devicelocation, DistanceUnits.Miles);
                    double Meters = UnitConverters.MilesToMeters(distanceInMiles);
                    if (Meters <= FenceRange)
                    {
                        runloop = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            LocationLabel.Text = "Gate Opening";
                            // OpenGate is started on the main thread because it shows alerts.
                            OpenGate();
                        });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The "00" format rounds to whole meters with at least two digits, so
                            // 7.4 shows as "07".
                            LocationLabel.Text = Meters.ToString("00") + " Meters away.";
                        });
                    }
                }
                await Task.Delay(500);
            }
            return true;
        }


        public async Task<object> GetLocation()
        {
            while (Run)
            {
                try
                {
                    // Each attempt waits at most five seconds. A null result or an exception
                    // leaves the previous fix and FoundLocation unchanged.
                    var location = await Geolocation.GetLocationAsync(new GeolocationRequest
                    {
                        DesiredAccuracy = GeolocationAccuracy.Best,
                        Timeout = TimeSpan.FromSeconds(5)
                    });
                    if (location != null)
                    {
                        Devicelocation = location;
                        FoundLocation = true;
                        // Accuracy is a nullable double in meters. If it is absent the cast
                        // throws, and the catch skips the label update, though the fix has already
                        // been stored.
                        float Accuracy = (float)Devicelocation.Accuracy;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            HeaderLabel.Text = "Accurate to: " + Accuracy.ToString("00.00") + " Meters ";
                        });
                    }
                }
                catch (Exception)
                {
                    // No fix this time: keep polling.
                }
               
                await Task.Delay(500);
            }
            if (!Run)
            {
                // Reaching this point means Run was cleared, so this navigation is how the page
                // returns home after Home_Clicked, a granted access or a missing profile.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Shell.Current.GoToAsync("///HomePage");
                });
            }
            // The return value reports whether any fix was ever obtained.
            if (Devicelocation == null)
            {
                return false;
            }

            return true;
        }

        public async Task<object> PlayAudio(string AudioFile, bool loadHomePage)
        {
            Stream audioStream = GetStreamFromFile(AudioFile);
            var player = CrossSimpleAudioPlayer.Current;
            // Each call loads a new stream into the shared player, replacing whatever was loaded
            // before.
            player.Load(audioStream);
            player.Play();
            // loadHomePage does not navigate here. It only clears Run, and the exit of
            // GetLocation's loop does the navigation.
            if (loadHomePage) {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    Run = false;

                });
            }
            return true;

        }


        /// <summary>
        /// Same fetch-and-cache step as the miss path in CameraView_OnDetected, but with no UI. A
        /// failed status leaves the cached copy as it was.
        /// </summary>
        public async Task<object> UpdateGateInfo(string GateName)
        {

            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
            HttpResponseMessage PanelResult = await client.GetAsync("https://api.example/api2/access/panel/" + GateName);
            string Result = await PanelResult.Content.ReadAsStringAsync();

            if (PanelResult.IsSuccessStatusCode == true)
            {
                Preferences.Set(GateName, Result);
                return true;
            }  else
            {
                return false;
            }

        }

        void Torch_Clicked(object sender, EventArgs e)
        {

            Methods.ToggleFlashlight();
            // The icon follows what Methods.IsTorchOn reports after the toggle, rather than an
            // assumed state.
            if (Methods.IsTorchOn() == true)
            {
                Torch.Source = ImageSource.FromResource("IxviNor.Images.flashlight.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
            } else
            {
                Torch.Source = ImageSource.FromResource("IxviNor.Images.flashlightoff.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
            }
        }
    }
}
