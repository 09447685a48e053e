/*
 * Shows a popup where the signed-in user manages up to three panic contacts held on a remote
 * service. On open, the constructor loads the user's contact list by GET and fills three fixed
 * slots of name, number and email fields. For each slot it records the contact's server id and
 * whether the slot holds a saved contact. Each slot's Add/Update button posts a new contact or
 * puts changes to the stored id, depending on that flag, and its Remove button sends a DELETE and
 * empties the slot. Every request puts the stored user name in its path and sends an x-api-key
 * header; the JSON reply's result flag picks the alert shown, and a successful add or update
 * reloads the list.
 */
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IxviNor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class PanicContacts : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Server id of the contact shown in slot 1, from the last load; it is the path id for that
        /// slot's update and delete. Contact2ID and Contact3ID do the same for slots 2 and 3.
        /// </summary>
        int Contact1ID;
        int Contact2ID;
        int Contact3ID;
        /// <summary>
        /// True while slot 1 shows a saved contact. It makes the slot's button send an update
        /// instead of an add, and sets whether Remove1 is enabled after a request. The load sets or
        /// clears it, and Delete1_Clicked clears it.
        /// </summary>
        bool Update1;
        bool Update2;
        bool Update3;
        /// <summary>
        /// Shape of one record in the JSON array that the GET returns; only id, name, mobile and
        /// email are read here.
        /// </summary>
        public class MyArray
        {
            public int id { get; set; }
            public string username { get; set; }
            public string name { get; set; }
            public string mobile { get; set; }
            public string email { get; set; }
            public string result { get; set; }
        }
        /// <summary>
        /// Reply body of the add, update and delete calls; its result flag chooses between the
        /// Complete and Failed alerts.
        /// </summary>
        public class Response
        {
            public bool result { get; set; }
            public string message { get; set; }
            public string code { get; set; }
            public string error { get; set; }
        }
        /// <summary>
        /// Loading starts as soon as the controls exist. GetPanicContacts is async void, so the
        /// constructor returns while the request is still running and the slots fill in later.
        /// </summary>
        public PanicContacts()
        {
            InitializeComponent();
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            GetPanicContacts();
        }
        /// <summary>
        /// Closes this popup with an animation.
        /// </summary>
        async void Home_Clicked(System.Object sender, System.EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync(true);
        }
        /// <summary>
        /// Fetches the user's contacts and lays them into the three slots. It runs from the
        /// constructor and again after each successful add or update, so it must both fill slots
        /// and reset those the new list no longer covers.
        /// </summary>
        async void GetPanicContacts()
        {
            try
            {
                string ServiceUrl;

                // The stored user name forms the last path segment; when none is saved, the
                // fallback text is sent in its place.
                var Username = Preferences.Get("UserName", "No Password Saved for this account");
                // A new HttpClient is made on each call, so the api key header below is added to
                // it only once.
                var client = new HttpClient();
                loading.IsRunning = true;
                //Get Contact Info
                ServiceUrl = @"https://contacts-api.example/api2/access/contacts/" + Username;
                client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
                // GetStringAsync throws on a non-success status as well as on a network error, and
                // both end in the catch below.
                var dataValues = await client.GetStringAsync(ServiceUrl);

                var MyArrayRecords = JsonConvert.DeserializeObject<List<MyArray>>(dataValues);
                // Only the first three records fill the three slots, in the order the server
                // returns them; extra records are ignored, and slots past the end of a shorter
                // list are emptied back to Add slots.
                for (int a = 0; a < MyArrayRecords.Count; a++)
                {
                    if (a == 0)
                    {
                        name1.Text = MyArrayRecords[0].name;
                        email1.Text = MyArrayRecords[0].email;
                        number1.Text = MyArrayRecords[0].mobile;
                        Contact1ID = MyArrayRecords[0].id;
                        Remove1.IsEnabled = true;
                        Remove1.BackgroundColor = Color.FromHex("#e15454");
                        Add1.Text = "Update Contact Info";
                        Update1 = true;

                    }
                    if (a == 1)
                    {
                        name2.Text = MyArrayRecords[1].name;
                        email2.Text = MyArrayRecords[1].email;
                        number2.Text = MyArrayRecords[1].mobile;
                        Contact2ID = MyArrayRecords[1].id;
                        Remove2.IsEnabled = true;
                        Remove2.BackgroundColor = Color.FromHex("#e15454");
                        Add2.Text = "Update Contact Info";
                        Update2 = true;
                    }
                    if (a == 2)
                    {
                        name3.Text = MyArrayRecords[2].name;
                        email3.Text = MyArrayRecords[2].email;
                        number3.Text = MyArrayRecords[2].mobile;
                        Contact3ID = MyArrayRecords[2].id;
                        Remove3.IsEnabled = true;
                        Remove3.BackgroundColor = Color.FromHex("#e15454");
                        Add3.Text = "Update Contact Info";
                        Update3 = true;
                    }
                }
                // Example: with two records, the loop fills slots 1 and 2 and only the Count < 3
                // line runs, emptying slot 3 and setting Update3 false. With no records, all three
                // slots are emptied.
                if (MyArrayRecords.Count < 1) { name1.Text = number1.Text = email1.Text = ""; Contact1ID = 0; Remove1.IsEnabled = false; Add1.Text = "Add Contact Info"; Update1 = false; }
                if (MyArrayRecords.Count < 2) { name2.Text = number2.Text = email2.Text = ""; Contact2ID = 0; Remove2.IsEnabled = false; Add2.Text = "Add Contact Info"; Update2 = false; }
                if (MyArrayRecords.Count < 3) { name3.Text = number3.Text = email3.Text = ""; Contact3ID = 0; Remove3.IsEnabled = false; Add3.Text = "Add Contact Info"; Update3 = false; }
                loading.IsRunning = false;
            }
            catch (Exception ex)
            {
                loading.IsRunning = false;
                // Only a host lookup failure, matched by its message text, leads to an alert. Any
                // other failure, such as a bad status or JSON that cannot be parsed, just stops
                // the spinner and leaves the slots as they were.
                if (ex.Message.Contains("Unable to resolve host"))
                {
                    using System.Net.NetworkInformation.Ping myPing = new System.Net.NetworkInformation.Ping();
                    // The ping, with a 2000 ms timeout, tells "server unreachable but internet up"
                    // apart from "no network at all"; a ping that cannot be sent means no network.
                    System.Net.NetworkInformation.PingReply reply = null;
                    try { reply = await myPing.SendPingAsync("8.8.8.8", 2000); } catch (System.Net.NetworkInformation.PingException) { }
                    if (reply?.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        await this.DisplayAlert("Maintenance", "We do apologise, our servers are down for maintenance.", "OK");
                    }
                    else
                    {
                        await this.DisplayAlert("Alert", "The Device Doesn't seem to have a network connection", "CANCEL", "OK");
                    }
                }
            }
        }
        /// <summary>
        /// Sends a DELETE for the given server id under the user's path and reports the outcome in
        /// an alert; it does not reload the list.
        /// </summary>
        async void DeleteContact(int ContactID)
        {
            var Username = Preferences.Get("UserName", "No Password Saved for this account");
            var client = new HttpClient();
            loading.IsRunning = true;
            var ServiceUrl = @"https://contacts-api.example/api2/access/contact/" + Username + "/" + ContactID.ToString();
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
            // If the request throws or the body cannot be parsed, this default, whose result is
            // false, stays in place.
            var ContactResponse = new Response();
            try
            {
                var httpResponseMessage = await client.DeleteAsync(ServiceUrl);
                string result = await httpResponseMessage.Content.ReadAsStringAsync();
                ContactResponse = JsonConvert.DeserializeObject<Response>(result);
            }
            catch (Exception) { }
            // Only the result flag decides success; a request that fails counts as a failure.
            if (ContactResponse.result) //success
            {
                loading.IsRunning = false;
                await this.DisplayAlert("Delete", "Complete", "Okay");
            }
            else
            {
                loading.IsRunning = false;
                await this.DisplayAlert("Delete", "Failed", "Okay");
            }
        }
        /// <summary>
        /// JSON body of the add and update requests: the three fields of one slot, serialized under
        /// these lower-case property names.
        /// </summary>
        class NewUser
        {
            public string name { get; set; }
            public string mobile { get; set; }
            public string email { get; set; }

            public override string ToString()
            {
                return this.name + ": " + this.mobile + ": " + this.email + ":";
            }
        }
        /// <summary>
        /// Posts the slot's field values as a new contact. ContactID here is a slot number from 1
        /// to 3, not a server id; any value other than 1 or 2 reads slot 3.
        /// </summary>
        async void AddContact(int ContactID)
        {
            var item = new NewUser();
            // All six buttons stay disabled while the request runs, so no second add, update or
            // delete can start until this one ends.
            Add1.IsEnabled = false;
            Add2.IsEnabled = false;
            Add3.IsEnabled = false;
            Remove1.IsEnabled = false;
            Remove2.IsEnabled = false;
            Remove3.IsEnabled = false;
            if (ContactID == 1)
            {
                item.name = name1.Text;
                item.mobile = number1.Text;
                item.email = email1.Text;
            }
            else if (ContactID == 2)
            {
                item.name = name2.Text;
                item.mobile = number2.Text;
                item.email = email2.Text;
            }
            else
            {
                item.name = name3.Text;
                item.mobile = number3.Text;
                item.email = email3.Text;
            }
            var json = JsonConvert.SerializeObject(item);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var Username = Preferences.Get("UserName", "No Password Saved for this account");
            var client = new HttpClient();
            loading.IsRunning = true;
            //Add Contact
            var ServiceUrl = @"https://contacts-api.example/api2/access/contact/" + Username;
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
            var ContactResponse = new Response();
            try
            {
                var httpResponseMessage = await client.PostAsync(new Uri(ServiceUrl), content);
                string result = await httpResponseMessage.Content.ReadAsStringAsync();
                ContactResponse = JsonConvert.DeserializeObject<Response>(result);
            }
            catch (Exception) { }
            // Only the result flag decides success; a request that fails counts as a failure.
            // Both branches stop the spinner before alerting.
            if (ContactResponse.result) //success
            {
                loading.IsRunning = false;
                await this.DisplayAlert("Add Contact", "Complete", "Okay");
                // The reload is not awaited. It returns once its own GET is in flight, so the
                // lines below set the buttons before the new list arrives.
                GetPanicContacts();
            }
            else
            {
                loading.IsRunning = false;
                await this.DisplayAlert("Add Contact", "Failed", "Okay");
            }
            // The Add buttons come back on; a Remove button only where its slot holds a contact
            // (the reload enables the one just added).
            Add1.IsEnabled = true;
            Add2.IsEnabled = true;
            Add3.IsEnabled = true;
            Remove1.IsEnabled = Update1;
            Remove2.IsEnabled = Update2;
            Remove3.IsEnabled = Update3;
        }
        /// <summary>
        /// Puts the slot's current field values to the contact id stored for that slot. As in
        /// AddContact, ContactID is a slot number; ContactId is the server id it maps to, which is
        /// 0 if the slot was never loaded.
        /// </summary>
        async void UpdateContact(int ContactID)
        {
            Add1.IsEnabled = false;
            Add2.IsEnabled = false;
            Add3.IsEnabled = false;
            Remove1.IsEnabled = false;
            Remove2.IsEnabled = false;
            Remove3.IsEnabled = false;
            var item = new NewUser();
            int ContactId = 0;
            if (ContactID == 1)
            {
                item.name = name1.Text;
                item.mobile = number1.Text;
                item.email = email1.Text;
                ContactId = Contact1ID;
            }
            else if (ContactID == 2)
            {
                item.name = name2.Text;
                item.mobile = number2.Text;
                item.email = email2.Text;
                ContactId = Contact2ID;
            }
            else
            {
                item.name = name3.Text;
                item.mobile = number3.Text;
                item.email = email3.Text;
                ContactId = Contact3ID;
            }
            var json = JsonConvert.SerializeObject(item);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var Username = Preferences.Get("UserName", "No Password Saved for this account");
            var client = new HttpClient();
            loading.IsRunning = true;
            client.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");
            // Example: for slot 2 with Contact2ID 41, the path ends in the user name followed by
            // /41.
            var ServiceUrl = string.Format(@"https://contacts-api.example/api2/access/contact/{0}/{1}", Username, ContactId); //Update Contact
            var ContactResponse = new Response();
            try
            {
                var httpResponseMessage = await client.PutAsync(new Uri(ServiceUrl), content);
                string result = await httpResponseMessage.Content.ReadAsStringAsync();
                ContactResponse = JsonConvert.DeserializeObject<Response>(result);
            }
            catch (Exception) { }
            if (ContactResponse.result) //success
            {
                loading.IsRunning = false;
                await this.DisplayAlert("Update", "Complete", "Okay");
                // Reloaded so that the slots show what the server now holds.
                GetPanicContacts();
            }
            else
            {
                loading.IsRunning = false;
                await this.DisplayAlert("Update", "Failed", "Okay");
            }
            // The buttons come back on whether the update succeeded or not; a Remove button only
            // where its slot holds a contact.
            Add1.IsEnabled = true;
            Add2.IsEnabled = true;
            Add3.IsEnabled = true;
            Remove1.IsEnabled = Update1;
            Remove2.IsEnabled = Update2;
            Remove3.IsEnabled = Update3;
        }
        /// <summary>
        /// Slot 1's Add/Update button. Update1 chooses between a PUT of the saved contact and a
        /// POST of a new one; the other two handlers do the same for their slots.
        /// </summary>
        void Update1_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Update1)
                UpdateContact(1);    
            else
                AddContact(1);
        }
        void Update2_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Update2)
                UpdateContact(2);
            else
                AddContact(2);
        }
        void Update3_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Update3)
                UpdateContact(3);
            else
                AddContact(3);
        }
        /// <summary>
        /// Slot 1's Remove button. The slot is marked empty before the request, so a later tap on
        /// its button adds rather than updates.
        /// </summary>
        void Delete1_Clicked(System.Object sender, System.EventArgs e)
        {
            Remove1.IsEnabled = false;
            Add1.Text = "Add Contact Info";
            Update1 = false;
            // DeleteContact is async void and not awaited. It returns once its DELETE is sent, so
            // the fields are cleared at once, whatever the server replies.
            DeleteContact(Contact1ID);
            name1.Text = "";
            number1.Text = "";
            email1.Text = "";
        }
        void Delete2_Clicked(System.Object sender, System.EventArgs e)
        {
            Remove2.IsEnabled = false;
            Add2.Text = "Add Contact Info";
            Update2 = false;
            DeleteContact(Contact2ID);
            name2.Text = "";
            number2.Text = "";
            email2.Text = "";
        }
        void Delete3_Clicked(System.Object sender, System.EventArgs e)
        {
            Remove3.IsEnabled = false;
            Add3.Text = "Add Contact Info";
            Update3 = false;
            DeleteContact(Contact3ID);
            name3.Text = "";
            number3.Text = "";
            email3.Text = "";
        }
    }
}
