/*
 * Builds a contractor permission form at run time from JSON stored in Preferences, renders what
 * the user entered into a PDF, and opens an email to a chosen contact group with that PDF
 * attached. On each appearance the page reloads the estate list and fills the contact picker, then
 * regenerates the form controls into ContractorsStackLayout. Tickbox sections are collected in
 * multiStack, which is kept after every other field and followed by a Submit button. The estate
 * picker index, or the stored "Keyword" when nothing is picked, selects which "MetaData"
 * preference is read, and the toggle and submit handlers reuse that same keyword field. Submit
 * walks the generated controls in order, laying each on PDF rows 40 points apart, and the
 * attachment path arrives separately through the "PDFData" message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Application = Xamarin.Forms.Application;
using Entry = Xamarin.Forms.Entry;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContractorsPermissionForm : ContentPage
    {
        /// <summary>
        /// Path of the saved PDF, set only by the "PDFData" message handler in the constructor;
        /// SubmitClicked attaches it when it is not null.
        /// </summary>
        string PDFDocPath;
        /// <summary>
        /// Copy number appended to each placeholder a tickbox adds. It is shared by every tickbox
        /// on the page and reset to 1 in OnAppearing, so numbering runs on across different
        /// tickboxes.
        /// </summary>
        int intAddCount = 1;
        /// <summary>
        /// Used as the placeholder colour of generated entries; both colour modes set it to gray.
        /// </summary>
        Color TabColour;
        Color BackRoundColour;
        /// <summary>
        /// Text colour of generated controls, set by the dark or light mode method before the form
        /// is built.
        /// </summary>
        Color TextColour;
        /// <summary>
        /// Suffix of the "MetaData" preference key in use. It is set from the estate picker index
        /// or the stored "Keyword" and read again by the switch and submit handlers, so it must be
        /// set before either of them runs.
        /// </summary>
        string keyword = "0";
        /// <summary>
        /// Estates parsed from the "EstateList" preference by getestates.
        /// </summary>
        List<MyArray> EstateListsInfo = new List<MyArray>();
        
        public ContractorsPermissionForm()
        {
            InitializeComponent();

            // Both subscriptions use Application.Current as sender; the "Notification" handler has
            // an empty body.
            MessagingCenter.Subscribe<Application, string>(Application.Current, "Notification", async (sender, arg) =>
            {
            });
            // Stores the path sent with "PDFData" so a later SubmitClicked can attach the file to
            // the email.
            MessagingCenter.Subscribe<Application, string>(Application.Current, "PDFData", async (sender, arg) =>
            {
                PDFDocPath = arg;
            });

            // Starts with empty containers; GenerateContractorsPermissionForm fills them each time
            // the page appears.
            ContractorsStackLayout.Children.Clear();
            multiStack.Children.Clear();
        }

        protected override void OnAppearing()
        {
            // Keeps the page content inside the iOS safe area.
            On<iOS>().SetUseSafeArea(true);

            // Colours must be chosen before the form is generated, because each generated control
            // copies TabColour and TextColour when it is created.
            if (Preferences.Get("DarkMode", false))
            {
                DarkModeChange();
            }
            else
            {
                LightModeChange();
            }

            // Clearing the estate selection makes the keyword fall back to the stored "Keyword"
            // preference when the form is rebuilt.
            pickerEstate.SelectedIndex = -1;
            intAddCount = 1;
            // Order matters here. The estate picker is refilled first, then the contact picker is
            // filled, and that call finishes by rebuilding the form.
            getestates();
            // Called with a null sender and null args; the method reads neither.
            GetContractorsPermissionFormContact(null, null);
        }

        /// <summary>
        /// Only the page background differs between the two modes; TabColour is gray in both.
        /// </summary>
        private void DarkModeChange()
        {
            main.BackgroundColor = Color.FromHex("#262626");
            TabColour = Color.Gray;
            TextColour = Color.White;
        }
        private void LightModeChange()
        {
           main.BackgroundColor = Color.FromHex("#ebeef3");
            TabColour = Color.Gray;
            TextColour = Color.Black;
        }

        async void Home_Clicked(System.Object sender, System.EventArgs e)
        {
            await Shell.Current.GoToAsync("///HomePage");
        }

        /// <summary>
        /// Rebuilds every form control from the ContractorsPermissionForm list of the selected
        /// MetaData JSON, with one branch per field type; a type that matches no branch adds
        /// nothing. It is async void, so callers do not wait for it, and any exception is shown in
        /// an alert.
        /// </summary>
        async void GenerateContractorsPermissionForm()
        {
            try
            {
                // Same keyword rule as GetContractorsPermissionFormContact, so both methods read
                // the same MetaData entry.
                if (pickerEstate.SelectedIndex == -1)
                {
                    keyword = Preferences.Get("Keyword", "0");
                }
                else
                {
                    keyword = pickerEstate.SelectedIndex.ToString();
                }
                // Clearing both stacks first keeps repeated calls from duplicating controls.
                ContractorsStackLayout.Children.Clear();
                multiStack.Children.Clear();

                await Task.Delay(50);
                // With no stored value, the default text "null" contains no form key, so nothing
                // is built, not even the Submit button.
                string MetaData = Preferences.Get("MetaData" + keyword, "null");
                await Task.Delay(50);
                
                if (MetaData.Contains("ContractorsPermissionForm"))
                {
                    MetaDataStructer json = JsonConvert.DeserializeObject<MetaDataStructer>(MetaData);

                    for (int i = 0; i < json.ContractorsPermissionForm.Count; i++)
                    {
                        if (json.ContractorsPermissionForm[i].type.Equals("string"))
                        {
                            // Free-text field. Its placeholder carries the field name, which
                            // SubmitClicked later prints as the row caption.
                            Entry FirstEntry = new Entry
                            {
                                Placeholder = json.ContractorsPermissionForm[i].name,
                                PlaceholderColor = TabColour,
                                HorizontalTextAlignment = TextAlignment.Center,
                                TextColor = TextColour,
                            };
                            ContractorsStackLayout.Children.Add(FirstEntry);
                        }
                        else if (json.ContractorsPermissionForm[i].type.Equals("int"))
                        {
                            // Same as a string field, but with the numeric keyboard.
                            Entry NewEntry = new Entry
                            {
                                Placeholder = json.ContractorsPermissionForm[i].name,
                                PlaceholderColor = TabColour,
                                HorizontalTextAlignment = TextAlignment.Center,
                                TextColor = TextColour,
                                Keyboard = Keyboard.Numeric
                            };
                            ContractorsStackLayout.Children.Add(NewEntry);
                        }
                        else if (json.ContractorsPermissionForm[i].type.Equals("date"))
                        {
                            // Date field: a caption label followed by a button. SubmitClicked
                            // relies on this label-then-button order to print both on one row.
                            Label labelText = new Label
                            {
                                HorizontalOptions = LayoutOptions.Center,
                                Text = json.ContractorsPermissionForm[i].name,
                                TextColor = TextColour,
                                FontSize = 12
                            };
                            // The button text is the displayed date, initialised from the hidden
                            // picker's current date as year, short month name, two-digit day and
                            // weekday name. StyleId keeps the field name.
                            Button NewDateBtn = new Button
                            {
                                Text = datePicker.Date.ToString("yyyy MMM dd dddd"),
                                HorizontalOptions = LayoutOptions.Center,
                                CornerRadius = 5,
                                StyleId = json.ContractorsPermissionForm[i].name,
                                ImageSource = ImageSource.FromResource("IxviNor.Images.calendar.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly)
                            };
                            // Clicking opens the hidden DatePicker and writes the chosen date back
                            // onto this button.
                            NewDateBtn.Clicked += OnDynamicBtnClicked;

                            ContractorsStackLayout.Children.Add(labelText);
                            ContractorsStackLayout.Children.Add(NewDateBtn);
                        }
                        else if (json.ContractorsPermissionForm[i].type.Equals("integer"))
                        {
                            // Field type "integer" uses the telephone keyboard, unlike "int",
                            // which uses the numeric one.
                            Entry NewEntry = new Entry
                            {
                                Placeholder = json.ContractorsPermissionForm[i].name,
                                PlaceholderColor = TabColour,
                                HorizontalTextAlignment = TextAlignment.Center,
                                TextColor = TextColour,
                                Keyboard = Keyboard.Telephone
                            };
                            ContractorsStackLayout.Children.Add(NewEntry);
                        }
                        else if (json.ContractorsPermissionForm[i].type.Equals("label"))
                        {
                            Label FormLabel = new Label
                            {
                                Text = json.ContractorsPermissionForm[i].name,
                                HorizontalTextAlignment = TextAlignment.Center,
                                TextColor = TextColour,
                            };
                            ContractorsStackLayout.Children.Add(FormLabel);
                        }
                        else if (json.ContractorsPermissionForm[i].type.Equals("weekdays"))
                        {
                            // Adds five label and switch pairs. The fixed start date is a Monday,
                            // so adding 0 to 4 days names Monday to Friday.
                            for (int j = 0; j < 5; j++)
                            {
                                DateTime date = new DateTime(2021, 8, 2);

                                Label labelText = new Label
                                {
                                    Text = date.AddDays(j).DayOfWeek.ToString(),
                                    HorizontalTextAlignment = TextAlignment.Center,
                                    TextColor = TextColour,
                                };
                                Switch SwitchHolder = new Switch
                                {
                                    HorizontalOptions = LayoutOptions.Center,
                                    OnColor = Color.Green
                                };
                                ContractorsStackLayout.Children.Add(labelText);
                                ContractorsStackLayout.Children.Add(SwitchHolder);
                            }
                        }
                        else if (json.ContractorsPermissionForm[i].type.Equals("weekends"))
                        {
                            // The fixed start date is a Saturday, so the two pairs name Saturday
                            // and Sunday. SubmitClicked prints each label with its switch state on
                            // one row.
                            for (int j = 0; j < 2; j++)
                            {
                                DateTime date = new DateTime(2021, 8, 7);

                                Label labelText = new Label
                                {
                                    Text = date.AddDays(j).DayOfWeek.ToString(),
                                    HorizontalTextAlignment = TextAlignment.Center,
                                    TextColor = TextColour,
                                };
                                Switch SwitchHolder = new Switch
                                {
                                    HorizontalOptions = LayoutOptions.Center,
                                    OnColor = Color.Green
                                };
                                ContractorsStackLayout.Children.Add(labelText);
                                ContractorsStackLayout.Children.Add(SwitchHolder);
                            }
                        }
                        else if (json.ContractorsPermissionForm[i].type.Equals("tickbox"))
                        {
                            // Tickbox rows go into multiStack rather than the main stack.
                            Label NewLabel = new Label
                            {
                                Text = json.ContractorsPermissionForm[i].name,
                                HorizontalTextAlignment = TextAlignment.Center,
                                TextColor = TextColour,
                            };
                            // StyleId holds the field's index in ContractorsPermissionForm.
                            // OnDynamicSwitchToggled parses it back to find the formData this
                            // switch expands.
                            Switch NewSwitch = new Switch
                            {
                                HorizontalOptions = LayoutOptions.Center,
                                OnColor = Color.Green,
                                StyleId = i.ToString()
                            };
                            await Task.Delay(50);
                            multiStack.Children.Add(NewLabel);
                            await Task.Delay(50);
                            multiStack.Children.Add(NewSwitch);
                            await Task.Delay(50);
                            NewSwitch.Toggled += OnDynamicSwitchToggled;
                        }

                        // Removing and re-adding multiStack after every field moves it to the end,
                        // so tickbox sections always follow all other fields.
                        ContractorsStackLayout.Children.Remove(multiStack);
                        ContractorsStackLayout.Children.Add(multiStack);
                    }

                    // Submit is appended last, after multiStack. SubmitClicked treats a button
                    // with the text "Submit" as the point at which the tickbox entries are
                    // printed.
                    Button submitBtn = new Button
                    {
                        Text = "Submit",
                    };
                    ContractorsStackLayout.Children.Add(submitBtn);
                    submitBtn.Clicked += SubmitClicked;
                }

            }
            catch (Exception oe)
            {
                // Not awaited, so the method returns without waiting for the alert.
                DisplayAlert("Exception", oe.Message, "CANCEl", "OK");
            }
        }

        /// <summary>
        /// Renders the current form into a PDF, saves it through the platform ISave service, then
        /// builds an email to the selected contact group. The PDF is produced before the recipient
        /// check, so it is saved even when that check stops the email.
        /// </summary>
        async void SubmitClicked(System.Object sender, System.EventArgs e)
        {
            Syncfusion.Pdf.PdfDocument doc = new Syncfusion.Pdf.PdfDocument();

            Syncfusion.Pdf.PdfPage page = doc.Pages.Add();
            Syncfusion.Pdf.Graphics.PdfGraphics graphics = page.Graphics;
            // A single 20-point Helvetica font is used for every line of text.
            Syncfusion.Pdf.Graphics.PdfFont Myfont = new Syncfusion.Pdf.Graphics.PdfStandardFont(Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 20);

            System.Reflection.Assembly assembly = this.GetType().GetTypeInfo().Assembly;
            System.IO.Stream EPStreamIcon = assembly.GetManifestResourceStream("IxviNor.Images.epround.png");
            System.IO.Stream PMStreamIcon = assembly.GetManifestResourceStream("IxviNor.Images.ep2.png");
            Syncfusion.Pdf.Graphics.PdfImage EPimage = new Syncfusion.Pdf.Graphics.PdfBitmap(EPStreamIcon);
            Syncfusion.Pdf.Graphics.PdfImage PMimage = new Syncfusion.Pdf.Graphics.PdfBitmap(PMStreamIcon);
            // The wide image heads the first page only. The small round image is drawn at the foot
            // of every page, including each page added later.
            graphics.DrawImage(PMimage, new Syncfusion.Drawing.RectangleF(120, 0, 280, 100));
            graphics.DrawImage(EPimage, new Syncfusion.Drawing.RectangleF(440, 690, 70, 70));

            // Children are walked in display order, and the count is taken once, before the loop.
            var count = ContractorsStackLayout.Children.Count;
            // Per-page row offsets: iSStackCounter and LabelCount pull label and switch pairs onto
            // shared rows, and ButtonCount marks whether a date label has been seen.
            int iSStackCounter = 0;
            int LabelCount = 0;
            int ButtonCount = 0;
            // Current row; text is drawn at y = row * 40. Starting at 2, the first child advances
            // to row 3 (y = 120), below the 100-point header image.
            int intPDFStackCount = 2;

            for (int i = 0; i < count; i++)
            {
                var myItem = ContractorsStackLayout.Children[i];


                // The check runs before the row advances. A child arriving at row 21 is still
                // drawn, at row 22 (y = 880), and the next child starts a new page at row 0 (y =
                // 0). The label and switch offsets reset on a new page; ButtonCount does not.
                if (intPDFStackCount * 40 > 840)
                {
                    page = doc.Pages.Add();
                    graphics = page.Graphics;
                    iSStackCounter = 0;
                    LabelCount = 0;
                    intPDFStackCount = 0;
                    graphics.DrawImage(EPimage, new Syncfusion.Drawing.RectangleF(440, 690, 70, 70));
                }
                else
                {
                    intPDFStackCount++;
                }

                // Controls are told apart by comparing ToString() with the full type name. The
                // nested multiStack layout matches no branch but still uses up a row.
                if (myItem.ToString().Equals("Xamarin.Forms.Entry"))
                {
                    Xamarin.Forms.Entry tempEntry = myItem as Xamarin.Forms.Entry;
                    if (tempEntry.Placeholder != null)
                    {
                        // The placeholder (the field name) goes at x = 75. The typed text goes on
                        // the same row at x = 220 plus the placeholder's length in characters, so
                        // a 10-character name puts the value at x = 230.
                        graphics.DrawString(tempEntry.Placeholder, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(75, intPDFStackCount * 40));
                    }
                    if (tempEntry.Text != null)
                    {
                        graphics.DrawString(tempEntry.Text, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(220 + tempEntry.Placeholder.Length, intPDFStackCount * 40));
                    }
                }
                else if (myItem.ToString().Equals("Xamarin.Forms.Label"))
                {
                    Xamarin.Forms.Label tempLabel = myItem as Xamarin.Forms.Label;
                    // Peeks at the following child to decide how this label pairs up; the
                    // generated layout ends with the Submit button.
                    var NextItem = ContractorsStackLayout.Children[i + 1];

                    // Label of a weekday or weekend pair, traced from row r. The first label is
                    // drawn at r and its switch (row r+1) also at r. The next label (row r+2)
                    // lands at r+1 via LabelCount 1, and its switch (row r+3) at r+1 via
                    // iSStackCounter 2. Each pair shares one line while the row counter still
                    // grows by two.
                    if (NextItem.ToString().Equals("Xamarin.Forms.Switch"))
                    {
                        var iTemp = intPDFStackCount;
                        if (LabelCount == 0)
                        {
                            LabelCount = 1;
                            if (tempLabel.Text != null)
                            {
                                graphics.DrawString(tempLabel.Text, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(75, intPDFStackCount * 40));
                            }
                        }
                        else
                        {
                            iTemp = iTemp - LabelCount;
                            if (tempLabel.Text != null)
                            {
                                graphics.DrawString(tempLabel.Text, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(75, iTemp * 40));
                            }
                            LabelCount++;
                        }

                    }
                    else if (NextItem.ToString().Equals("Xamarin.Forms.Button"))
                    {
                        // Label of a date field. The first one is drawn at the current row; each
                        // later one first steps the row counter back by one, so consecutive date
                        // fields land on consecutive lines.
                        if (ButtonCount == 0)
                        {
                            ButtonCount = 1;
                            if (tempLabel.Text != null)
                            {
                                graphics.DrawString(tempLabel.Text, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(75, intPDFStackCount * 40));
                            }
                        }
                        else
                        {
                            intPDFStackCount--;
                            if (tempLabel.Text != null)
                            {
                                graphics.DrawString(tempLabel.Text, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(75, intPDFStackCount * 40));
                            }
                        }
                    }
                    else
                    {
                        // A plain label prints on its own row.
                        if (tempLabel.Text != null)
                        {
                            graphics.DrawString(tempLabel.Text, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(75, intPDFStackCount * 40));
                        }

                    }
                }
                else if (myItem.ToString().Equals("Xamarin.Forms.Button"))
                {
                    Button tempButton = myItem as Button;
                    // Submit is where multiStack's tickbox entries get printed, because the layout
                    // places multiStack directly before it.
                    if (tempButton.Text.Equals("Submit"))
                    {
                        // The tickbox section starts four rows above the current row and keeps its
                        // own counter and page breaks.
                        var multiTemp = intPDFStackCount - 4;
                        var count2 = multiStack.Children.Count;
                        for (int z = 0; z < count2; z++)
                        {
                            // Same y > 840 page break as the main loop, restarting this section's
                            // row at 0.
                            if (multiTemp * 40 > 840)
                            {
                                page = doc.Pages.Add();
                                graphics = page.Graphics;
                                multiTemp = 0;
                                graphics.DrawImage(EPimage, new Syncfusion.Drawing.RectangleF(440, 690, 70, 70));
                            }

                            var myItemMulti = multiStack.Children[z];
                            multiTemp++;
                            // Only entries are printed here, each taking two rows at x = 75: the
                            // placeholder (field name plus copy number) on one row and the typed
                            // text on the next. Labels and switches in multiStack print nothing.
                            if (myItemMulti.ToString().Equals("Xamarin.Forms.Entry"))
                            {
                                Xamarin.Forms.Entry tempEntry = myItemMulti as Xamarin.Forms.Entry;
                                if (tempEntry.Placeholder != null)
                                {
                                    graphics.DrawString(tempEntry.Placeholder, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(75, multiTemp * 40));
                                }
                                multiTemp++;
                                if (tempEntry.Text != null)
                                {
                                    graphics.DrawString(tempEntry.Text, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(75, multiTemp * 40));
                                }
                            }
                            else if (myItemMulti.ToString().Equals("Xamarin.Forms.Label"))
                            {
                                var tempLabel = multiStack.Children[z];
                            }
                        }
                    }
                    else
                    {
                        // A date button prints its date at x = 220 on the row before its own,
                        // which is the row its caption label used.
                        var NextStackCount = intPDFStackCount - 1;
                        if (tempButton.Text != null)
                        {
                            graphics.DrawString(tempButton.Text, Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Black, new Syncfusion.Drawing.PointF(220, NextStackCount * 40));
                        }
                    }

                }
                else if (myItem.ToString().Equals("Xamarin.Forms.Switch"))
                {
                    // The switch state is printed at x = 220 on its label's row, shifted back by
                    // iSStackCounter; the label branch above traces the numbers.
                    Xamarin.Forms.Switch tempSwitch = myItem as Xamarin.Forms.Switch;
                    int TempStackCount = intPDFStackCount;

                    if (iSStackCounter == 0)
                    {
                        TempStackCount = TempStackCount - 1;
                        iSStackCounter = 2;
                    }
                    else
                    {
                        TempStackCount = TempStackCount - iSStackCounter;
                        iSStackCounter++;
                    }

                    // True is drawn in green and false in red.
                    if (tempSwitch.IsToggled == true)
                    {
                        graphics.DrawString(" True", Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Green, new Syncfusion.Drawing.PointF(220, TempStackCount * 40));
                    }
                    if (tempSwitch.IsToggled == false)
                    {
                        graphics.DrawString(" False", Myfont, Syncfusion.Pdf.Graphics.PdfBrushes.Red, new Syncfusion.Drawing.PointF(220, TempStackCount * 40));
                    }
                }
            }
            // The document is saved to memory and closed before the stream is handed on.
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            doc.Save(stream);
            doc.Close(true);

            List<string> ColumnDataSource = new List<string>();

            // The platform ISave service receives the file name, content type and stream.
            Xamarin.Forms.DependencyService.Get<ISave>().SaveAndView("ContractorsFormRequest.pdf", "application / pdf", stream);

            List<string> formTo = new List<string>();

            // A recipient is required only when the contact picker is shown, and this file makes
            // it visible only when more than one contact group exists. The alert is not awaited,
            // and the method ends without composing an email.
            if (pickerEmailContacts.SelectedIndex == -1 && pickerEmailContacts.IsVisible == true)
            {
                DisplayAlert("No Contacts Selected", "Please Select a recipient for the form", "Okay");
            }
            else
            {
                try
                {
                    // Rereads the metadata with the current keyword, which
                    // GenerateContractorsPermissionForm last set.
                    string MetaData = Preferences.Get("MetaData" + keyword, "null");
                    if (MetaData.Contains("ContractorsPermissionFormContact"))
                    {
                        MetaDataStructer json = JsonConvert.DeserializeObject<MetaDataStructer>(MetaData);
                        string tempFormValue;

                        // With a hidden picker and nothing chosen, the first contact group is
                        // used. An empty list makes Items[0] throw, which the catch below reports.
                        if(pickerEmailContacts.SelectedIndex == -1)
                        {
                            tempFormValue = pickerEmailContacts.Items[0];
                        }
                        else
                        {
                            tempFormValue = pickerEmailContacts.SelectedItem.ToString();
                        }

                        // Every group whose name equals the chosen text contributes all of its
                        // email addresses, so groups with duplicate names merge their lists.
                        for (int i = 0; i < json.ContractorsPermissionFormContact.Count; i++)
                        {
                            
                            if (tempFormValue.Equals(json.ContractorsPermissionFormContact[i].name))
                            {
                                for(int j = 0; j < json.ContractorsPermissionFormContact[i].formData.Count; j++)
                                {
                                    formTo.Add(json.ContractorsPermissionFormContact[i].formData[j].email);
                                }                                
                            }
                            
                        }
                    }
                    // If no contact key exists, the To list stays empty and the composer opens
                    // without recipients.
                    var message = new EmailMessage
                    {
                        Subject = "Contractors on site work request",
                        Body = "Good day,\n\rPlease see attached.",
                        To = formTo
                    };
                    // The path is known only once a "PDFData" message has arrived; without it, the
                    // composer opens with no attachment.
                    if (PDFDocPath != null)
                    {
                        message.Attachments.Add(new EmailAttachment(PDFDocPath));
                    }

                    // Opens the device's mail composer through Xamarin.Essentials; any failure
                    // shows in the alert below.
                    await Email.ComposeAsync(message);
                }
                catch (Exception oe)
                {
                    await DisplayAlert("Exception", oe.Message, "OK");
                }
            }
        }

        /// <summary>
        /// Expands a tickbox by appending one entry for each formData item of the field whose index
        /// is in the switch's StyleId. For fields marked multiple, it then appends an "Add Another
        /// ?" switch wired back to this handler, so each toggle adds one more numbered copy.
        /// </summary>
        async void OnDynamicSwitchToggled(System.Object sender, System.EventArgs e)
        {
            Switch toggledSwitch = sender as Switch;
            // Hiding the switch at once means the user cannot toggle it again, so each switch adds
            // at most one copy.
            toggledSwitch.IsVisible = false;
            string MetaData = Preferences.Get("MetaData" + keyword, "null");

            // Any payload containing "formData" passes this test; the parsed index then picks the
            // field.
            if (MetaData.Contains("formData"))
            {
                MetaDataStructer json = JsonConvert.DeserializeObject<MetaDataStructer>(MetaData);
                int x;

                // Every switch wired to this handler is given a numeric StyleId when it is
                // created.
                x = int.Parse(toggledSwitch.StyleId);

                if (toggledSwitch.IsToggled == true)
                {
                    // From the second copy on, the "Add Another" label of the switch just toggled
                    // is removed; a tickbox's own label stays.
                    if (intAddCount > 1)
                    {
                        var index = multiStack.Children.IndexOf(toggledSwitch);
                        if (index > 0 && (multiStack.Children[index - 1] as Label)?.Text == "Add Another ?")
                            multiStack.Children.RemoveAt(index - 1);
                    }

                    // Only "string" and "integer" items become entries, both with the default
                    // keyboard; other types are skipped. Placeholders get the copy number, so item
                    // "Name" on the first copy becomes "Name 1".
                    for (int i = 0; i < json.ContractorsPermissionForm[x].formData.Count; i++)
                    {

                        if (json.ContractorsPermissionForm[x].formData[i].type.Equals("string"))
                        {
                            Entry MultiEntry = new Entry
                            {
                                Placeholder = json.ContractorsPermissionForm[x].formData[i].name + " " + intAddCount + "",
                                PlaceholderColor = TabColour,
                                HorizontalTextAlignment = TextAlignment.Center,
                                TextColor = TextColour
                            };
                            multiStack.Children.Add(MultiEntry);
                        }
                        else if (json.ContractorsPermissionForm[x].formData[i].type.Equals("integer"))
                        {
                            Entry MultiEntry = new Entry
                            {
                                Placeholder = json.ContractorsPermissionForm[x].formData[i].name + " " + intAddCount + "",
                                PlaceholderColor = TabColour,
                                HorizontalTextAlignment = TextAlignment.Center,
                                TextColor = TextColour,
                            };
                            multiStack.Children.Add(MultiEntry);
                        }
                    }
                    // Advances the copy number after each expansion, whichever tickbox caused it.
                    intAddCount++;

                    if (json.ContractorsPermissionForm[x].multiple)
                    {
                        Label AddAnotherLabel = new Label
                        {
                            Text = "Add Another ?",
                            HorizontalTextAlignment = TextAlignment.Center
                        };
                        // The new switch reuses the field index, so its toggle expands the same
                        // field again.
                        Switch AddAnotherSwitch = new Switch
                        {
                            StyleId = toggledSwitch.StyleId,
                            HorizontalOptions = LayoutOptions.Center
                        };

                        // The label and switch go at the end of multiStack, after the entries just
                        // added. The removal at the top of the next toggle depends on this label
                        // sitting directly before its switch.
                        multiStack.Children.Add(AddAnotherLabel);
                        multiStack.Children.Add(AddAnotherSwitch);

                        AddAnotherSwitch.Toggled += OnDynamicSwitchToggled;
                    }
                }
            }

        }

        async void OnDynamicBtnClicked(System.Object sender, System.EventArgs e)
        {
              // The wait runs off the UI thread. It polls the hidden DatePicker every 300 ms until
              // it loses focus, then writes the picked date onto the button that opened it.
              // The picker itself is only touched on the main thread.
              await Task.Run(async () =>
            {
                // MinimumDate is today, so past dates cannot be picked, and Focus opens the
                // picker.
                Device.BeginInvokeOnMainThread(() => { datePicker.MinimumDate = DateTime.Today; datePicker.Focus(); });

                // Captured here so the chosen date is written onto the button that was clicked.
                Button myBtn = sender as Button;

                bool Trigger = true;
                while (Trigger)
                {
                    await Task.Delay(300);
                    if (await Device.InvokeOnMainThreadAsync(() => datePicker.IsFocused) == false)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The flag is cleared inside the queued main-thread action, so the
                            // loop stops at the first check after that action has run.
                            Trigger = false;
                            myBtn.Text = datePicker.Date.ToString("yyyy MMM dd dddd");
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Fills the estate picker from the "EstateList" JSON, collapsing runs of equal adjacent
        /// names. Each kept estate's id is stored under "FaultKW" plus its picker index. The
        /// default value is not a JSON array, so with no stored list deserialising fails and the
        /// empty catch leaves the picker unchanged.
        /// </summary>
        void getestates()
        {
            string UserEstates = Preferences.Get("EstateList", "SelectEstate");
            try
            {
                int counter = 0;
                EstateListsInfo = JsonConvert.DeserializeObject<List<MyArray>>(UserEstates);

                List<string> tempStringList = new List<string>();
                for (int i = 0; i < EstateListsInfo.Count; i++)
                {

                    // Only adjacent duplicates collapse, and the id kept is that of the last entry
                    // in each run. Trace for names A, A, B: index 0 is skipped, index 1 adds A
                    // with FaultKW0, and index 2 (the last) adds B with FaultKW1.
                    if (i == EstateListsInfo.Count - 1)
                    {
                        tempStringList.Add(EstateListsInfo[i].name);
                        // The last entry does not advance the counter, because no further entry
                        // follows it.
                        Preferences.Set("FaultKW" + counter + "", EstateListsInfo[i].id);
                    }
                    else if (!EstateListsInfo[i].name.Equals(EstateListsInfo[i + 1].name))
                    {
                        tempStringList.Add(EstateListsInfo[i].name);
                        Preferences.Set("FaultKW" + counter + "", EstateListsInfo[i].id);
                        counter++;
                    }
                }
                // Picker positions match the FaultKW suffixes; elsewhere in this page, the
                // selected index also serves as the MetaData key suffix.
                pickerEstate.ItemsSource = tempStringList;
                int estateCount = pickerEstate.Items.Count;

                // With a single estate, FaultKW and Keyword are set directly, so the form loads
                // for that estate without a selection.
                if (estateCount == 1 || estateCount == -1)
                {
                    Preferences.Set("FaultKW", EstateListsInfo[0].id);
                    Preferences.Set("Keyword", "0");
                }
            }
            catch (Exception ee)
            {

            }
        }

        /// <summary>
        /// Fills the contact picker with the group names of the selected MetaData entry, then
        /// rebuilds the form. Its (sender, e) signature fits an event handler; OnAppearing calls it
        /// with nulls.
        /// </summary>
        void GetContractorsPermissionFormContact(System.Object sender, System.EventArgs e)
        {
            try
            {
                if (pickerEstate.SelectedIndex == -1)
                {
                    keyword = Preferences.Get("Keyword", "0");
                }
                else
                {
                    keyword = pickerEstate.SelectedIndex.ToString();
                }

                List<string> tempStringList = new List<string>();
                string MetaData = Preferences.Get("MetaData" + keyword, "null");
                // Missing metadata leaves the list empty, and the empty list still replaces the
                // picker's items.
                if (MetaData.Contains("ContractorsPermissionFormContact"))
                {
                    MetaDataStructer json = JsonConvert.DeserializeObject<MetaDataStructer>(MetaData);
                    for (int i = 0; i < json.ContractorsPermissionFormContact.Count; i++)
                    {
                        tempStringList.Add(json.ContractorsPermissionFormContact[i].name);
                    }
                }

                pickerEmailContacts.ItemsSource = tempStringList;

                // The picker is shown only for two or more groups; with one group, SubmitClicked
                // falls back to Items[0]. This method never hides the picker again.
                if (tempStringList.Count > 1)
                {
                    pickerEmailContacts.IsVisible = true;
                }
            }
            catch(Exception ee)
            {

            }
            // Runs even when the contact lookup failed, since it sits after the catch, and it is
            // not awaited.
            GenerateContractorsPermissionForm();
        }

        /// <summary>
        /// One recipient address within a contact group.
        /// </summary>
        public class ContractorsPermissionContactFormData
        {
            public string email { get; set; }
        }

        /// <summary>
        /// A sub-field that a tickbox expands into; this page reads only name and type.
        /// </summary>
        public class ContractorsPermissionFormData
        {
            public string name { get; set; }
            public string type { get; set; }
            public string required { get; set; }
            public string infoHide { get; set; }
        }

        /// <summary>
        /// One top-level form field. Type picks the control built, multiple enables the "Add
        /// Another ?" chain, and formData lists the sub-fields for tickboxes.
        /// </summary>
        public class ContractorsPermissionFormInfo
        {
            public string name { get; set; }
            public string type { get; set; }
            public bool required { get; set; }
            public bool infoHide { get; set; }
            public bool multiple { get; set; }
            public List<ContractorsPermissionFormData> formData { get; set; }
        }

        /// <summary>
        /// A named recipient group shown in the contact picker, with its addresses.
        /// </summary>
        public class ContractorsPermissionFormContactInfo
        {
            public string name { get; set; }
            public List<ContractorsPermissionContactFormData> formData { get; set; }
        }

        /// <summary>
        /// Root shape of the JSON stored under "MetaData" plus the keyword.
        /// </summary>
        public class MetaDataStructer
        {
            public List<ContractorsPermissionFormContactInfo> ContractorsPermissionFormContact { get; set; }
            public List<ContractorsPermissionFormInfo> ContractorsPermissionForm { get; set; }
            public string error { get; set; }
        }

        /// <summary>
        /// Version strings nested in each estate entry; this page does not read them.
        /// </summary>
        public class minimumAppVersions
        {
            public string iOS { get; set; }
            public string Android { get; set; }
        }

        /// <summary>
        /// One estate entry from the "EstateList" JSON; getestates uses its name and id.
        /// </summary>
        public class MyArray
        {
            public string id { get; set; }
            public string keyword { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public minimumAppVersions MinimumAppVersions { get; set; }
        }
    }
}
