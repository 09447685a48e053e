// Stand-in for the estate portal's web API (every /api2/access/... and /uapi/... the app calls,
// under its many host names) and the PDF files it links. State is kept in memory, loaded from
// seed.json; SMS and mail go to an outbox that is printed and kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Portal
{
    public class Account
    {
        public string mobile, firstname, lastname, email, password, created_at, code;
        public bool confirmed;
    }

    public class EstateRecord
    {
        public string id, keyword, name, description, estate;
        public int dailyCodeLimit = 5;
    }

    public class Resident
    {
        public string mobile, estate, standno;
        public bool appAccess = true;
    }

    public class AccessCode
    {
        public string authcode, tel, estate, @for, message;
        public int entriesrequested, entries, exits;
        public bool exitCode, cancelled;
    }

    public class Notification
    {
        public string id, user, from, message, read = "0";
        public DateTime datetimestamp;
    }

    public class PanicContact
    {
        public int id;
        public string username, name, mobile, email;
    }

    public class Booking
    {
        public string BookingGuidId, FacilityGuidId, UserName, StartDt, EndDt, Description, Status = "Booked";
    }

    public class Seed
    {
        public List<Account> accounts = new List<Account>();
        public List<EstateRecord> estates = new List<EstateRecord>();
        public List<Resident> residents = new List<Resident>();
        public Dictionary<string, JObject> meta = new Dictionary<string, JObject>();
        public Dictionary<string, List<JObject>> newsletters = new Dictionary<string, List<JObject>>();
        public Dictionary<string, string> files = new Dictionary<string, string>();
        public List<JObject> panels = new List<JObject>();
        public List<Notification> notifications = new List<Notification>();
        public List<PanicContact> panicContacts = new List<PanicContact>();
        public List<JObject> facilities = new List<JObject>();
        public List<Booking> bookings = new List<Booking>();
        public Dictionary<string, JObject> usermeta = new Dictionary<string, JObject>();
        public Dictionary<string, string> messagingUsers = new Dictionary<string, string>();
    }

    public sealed class Api
    {
        readonly object gate = new object();
        readonly Random random = new Random();
        readonly Dictionary<string, string> otps = new Dictionary<string, string>();
        readonly List<AccessCode> codes = new List<AccessCode>();
        readonly Dictionary<string, JObject> sos = new Dictionary<string, JObject>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly List<string> outbox = new List<string>();
        readonly List<string> gateLog = new List<string>();

        public Seed Data { get; }

        public event Action<string> Said;

        public Api(string seedFile) => Data = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(seedFile));

        /// <summary>Every SMS and mail the portal has sent.</summary>
        public IReadOnlyList<string> Outbox { get { lock (gate) return outbox.ToList(); } }

        /// <summary>Every gate the portal has opened.</summary>
        public IReadOnlyList<string> GateLog { get { lock (gate) return gateLog.ToList(); } }

        public IReadOnlyList<AccessCode> Codes { get { lock (gate) return codes.ToList(); } }

        public IReadOnlyDictionary<string, JObject> Panics { get { lock (gate) return new Dictionary<string, JObject>(sos); } }

        void Send(string to, string text)
        {
            var line = $"to {to}: {text}";
            outbox.Add(line);
            Said?.Invoke("OUTBOX " + line);
        }

        static Response Json(object value, int status = 200) => Response.Text(JsonConvert.SerializeObject(value), status);

        static Response Ok(string message = null) => message == null ? Json(new { result = true }) : Json(new { result = true, message });

        static Response Fail(string error, int status = 200) => Json(new { result = false, error, message = error }, status);

        public IEnumerable<string> Hosts => new[]
        {
            "portal.example", "api.portal.example", "manage.portal.example", "portal.residence-hub.example", "accesscodes.example",
            "accessportal.example", "codes-api.example", "gateaccess.example", "gateservice.example", "api.example",
            "contacts-api.example", "notifications.example", "api.notifications.example", "api.community-hub.example",
            "messaging.example", "manage.facility-service.example", "files.example", "drive.google.com",
        };

        public Response Handle(Request r)
        {
            lock (gate)
            {
                Said?.Invoke($"{r.Method} https://{r.Host}{r.Path}{(r.Query.Count > 0 ? "?" + string.Join("&", r.Query.Select(q => q.Key + "=" + q.Value)) : "")}");
                if (r.Path.StartsWith("/api2/access/"))
                    return Access(r, r.Path.Substring("/api2/access/".Length).Split('/'));
                if (r.Path.StartsWith("/uapi/"))
                    return Messaging(r, r.Path.Substring("/uapi/".Length));
                var url = $"https://{r.Host}{r.Path}{(r.Query.Count > 0 ? "?" + string.Join("&", r.Query.Select(q => q.Key + "=" + q.Value)) : "")}";
                if (Data.files.TryGetValue(url, out var text))
                    return new Response { ContentType = "application/pdf", Body = MakePdf(text) };
                return Response.Text("Not found", 404, "text/plain");
            }
        }

        /// <summary>A one-page PDF holding the text, as the portal's files are.</summary>
        static byte[] MakePdf(string text)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            double y = 780;
            foreach (var line in text.Split('\n'))
            {
                page.AddText(line, 14, new PdfPoint(50, y), font);
                y -= 20;
            }
            return builder.Build();
        }

        Account AccountOf(string mobile) => Data.accounts.FirstOrDefault(a => a.mobile == mobile);

        List<EstateRecord> EstatesOf(string mobile) =>
            Data.residents.Where(x => x.mobile == mobile).Select(x => Data.estates.First(e => e.id == x.estate)).ToList();

        Response Access(Request r, string[] p)
        {
            string Arg(int i) => p.Length > i ? p[i] : "";
            switch (p[0])
            {
                case "otp" when p.Length == 2:
                    if (!Regex.IsMatch(Arg(1), @"^\+?\d{9,12}$"))
                        return Fail(Arg(1) + " is not a valid cell number");
                    otps[Arg(1)] = random.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture);
                    Send(Arg(1), $"Your one-time PIN is {otps[Arg(1)]}");
                    return Ok("PIN sent");
                case "otp":
                    if (otps.TryGetValue(Arg(1), out var pin) && pin == Arg(2))
                    {
                        otps.Remove(Arg(1));
                        return Ok("Number verified");
                    }
                    return Fail("The one-time PIN is incorrect");
                case "signup":
                    {
                        var body = JObject.Parse(r.Body);
                        string mobile = (string)body["mobile"], email = (string)body["email"];
                        if (!Regex.IsMatch(email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                            return Fail(email + " is not a valid email address");
                        if (AccountOf(mobile) != null)
                            return Fail("An account already exists for " + mobile);
                        if ((string)body["password"] != (string)body["confirm"])
                            return Fail("The passwords do not match");
                        var account = new Account
                        {
                            mobile = mobile, firstname = (string)body["firstname"], lastname = (string)body["lastname"], email = email,
                            password = (string)body["password"], created_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), code = Guid.NewGuid().ToString("N"),
                        };
                        Data.accounts.Add(account);
                        Send(email, $"Please confirm your account: https://portal.example/api2/access/confirm/{account.code}");
                        return Json(new { result = true, code = account.code, message = "Account created" });
                    }
                case "confirm":
                    {
                        var account = Data.accounts.FirstOrDefault(a => a.code == Arg(1));
                        if (account == null)
                            return Response.Text("This confirmation link is not valid.", 200, "text/plain");
                        account.confirmed = true;
                        return Response.Text("Your account is confirmed. You may now log in with your app.", 200, "text/plain");
                    }
                case "user" when r.Method == "DELETE":
                    return Data.accounts.RemoveAll(a => a.mobile == Arg(1)) > 0 ? Ok("Account deleted") : Fail("No account for " + Arg(1));
                case "signin":
                    {
                        var account = AccountOf(r.Query.GetValueOrDefault("username"));
                        if (account == null || !account.confirmed || account.password != r.Query.GetValueOrDefault("password"))
                            return Fail("Invalid username or password");
                        return Ok("Signed in");
                    }
                case "password":
                    {
                        var account = AccountOf(Arg(1).Replace("password=", ""));
                        if (account == null)
                            return Fail("No account for this number");
                        Send(account.email, $"Your IxviNor PIN is {account.password}");
                        return Ok("Password sent");
                    }
                case "profile":
                    {
                        var account = AccountOf(Arg(1));
                        if (account == null)
                            return Fail("No account for " + Arg(1));
                        if (r.Method == "PUT")
                        {
                            var body = JObject.Parse(r.Body);
                            if (body["password"] != null && body["password"].Type != JTokenType.Null)
                            {
                                string password = (string)body["password"];
                                if (password != (string)body["confirm"] || !Regex.IsMatch(password, @"^\d{6}$"))
                                    return Fail("The PIN must be 6 digits and match its confirmation");
                                account.password = password;
                            }
                            if (!string.IsNullOrWhiteSpace((string)body["firstname"])) account.firstname = (string)body["firstname"];
                            if (!string.IsNullOrWhiteSpace((string)body["lastname"])) account.lastname = (string)body["lastname"];
                            if (!string.IsNullOrWhiteSpace((string)body["email"])) account.email = (string)body["email"];
                            return Ok("Profile updated");
                        }
                        return Json(new { result = true, profile = new { username = account.mobile, account.firstname, account.lastname, account.email, account.created_at } });
                    }
                case "usermeta":
                    if (r.Method == "PUT")
                    {
                        var body = JToken.Parse(r.Body) as JObject;
                        if (body != null)
                            body["result"] = true;
                        Data.usermeta[Arg(1)] = body;
                        return Ok();
                    }
                    return Response.Text(Data.usermeta.GetValueOrDefault(Arg(1))?.ToString(Formatting.None) ?? "null");
                case "estates":
                    return Json(EstatesOf(Arg(1)).Select(e => new { e.id, e.keyword, e.name, e.description, e.estate }));
                case "meta":
                    return Response.Text(Data.meta.TryGetValue(Arg(1), out var m) ? m.ToString(Formatting.None) : "{}");
                case "newsletters":
                    return Json(Data.newsletters.GetValueOrDefault(Arg(1), new List<JObject>()).OrderByDescending(n => DateTime.Parse((string)n["date"], CultureInfo.InvariantCulture)));
                case "code-request":
                    return CodeRequest(r.Query);
                case "code-cancel":
                    {
                        var code = codes.FirstOrDefault(c => c.authcode == r.Query.GetValueOrDefault("code") && c.tel == r.Query.GetValueOrDefault("username") && SameEstate(c.estate, r.Query.GetValueOrDefault("estate")) && !c.cancelled);
                        if (code == null)
                            return Fail("No such code");
                        code.cancelled = true;
                        return Ok("Code cancelled");
                    }
                case "codes":
                    {
                        var live = codes.Where(c => c.tel == Arg(1) && SameEstate(c.estate, Arg(2)) && !c.cancelled && DateTime.Parse(c.@for, CultureInfo.InvariantCulture) >= DateTime.Today);
                        var estate = Data.estates.FirstOrDefault(e => e.id == Arg(2));
                        var standno = Data.residents.FirstOrDefault(x => x.mobile == Arg(1) && x.estate == Arg(2))?.standno;
                        return Json(new
                        {
                            result = true,
                            data = live.Select(c => new { c.authcode, standno, c.entriesrequested, c.entries, c.exits, c.exitCode, revokable = true, c.message, c.@for, estate?.id, estate?.keyword, estate?.name, estate?.description }),
                        });
                    }
                case "panel":
                    {
                        var panel = Data.panels.FirstOrDefault(x => (string)x["name"] == Arg(1));
                        return panel == null ? Fail("No such panel", 404) : Response.Text(panel.ToString(Formatting.None));
                    }
                case "access":
                    {
                        var panel = Data.panels.FirstOrDefault(x => (string)x["name"] == Arg(2));
                        if (panel == null)
                            return Fail("No such panel", 404);
                        var resident = Data.residents.FirstOrDefault(x => x.mobile == Arg(1) && Data.estates.First(e => e.id == x.estate).estate == (string)panel["estate"]);
                        if (resident == null)
                            return Fail("Cannot locate resident");
                        if (!resident.appAccess)
                            return Fail("Resident not permitted");
                        gateLog.Add($"{Arg(2)} lane {Arg(3)} opened for {Arg(1)}");
                        Said?.Invoke($"GATE {Arg(2)} lane {Arg(3)} opened for {Arg(1)}");
                        return Ok("Gate opened");
                    }
                case "contacts" when r.Method == "GET":
                    return Json(Data.panicContacts.Where(c => c.username == Arg(1)));
                case "contact":
                    return Contact(r, Arg(1), Arg(2));
                case "sos":
                    if (r.Method == "DELETE")
                        return sos.Remove(Arg(1)) ? Ok() : Json(new { result = false });
                    {
                        var contacts = Data.panicContacts.Where(c => c.username == Arg(1)).ToList();
                        if (contacts.Count == 0)
                            return Json(new { result = false, message = "No panic contacts" });
                        var body = JObject.Parse(r.Body);
                        sos[Arg(1)] = body;
                        var name = AccountOf(Arg(1)) is Account a ? a.firstname + " " + a.lastname : Arg(1);
                        foreach (var contact in contacts)
                            Send(contact.mobile, $"PANIC from {name} ({Arg(1)}): {(string)body["location"]}");
                        return Json(new { result = true, message = "Panic sent" });
                    }
                case "notifications":
                    {
                        var mine = Data.notifications.Where(n => n.user == Arg(1)).OrderByDescending(n => n.datetimestamp).ToList();
                        if (r.Method == "DELETE")
                        {
                            mine.ForEach(n => n.read = "1");
                            return Ok("All notifications deleted");
                        }
                        return Json(mine.Select(n => new { n.id, datetimestamp = n.datetimestamp.ToString("yyyy-MM-ddTHH:mm:ss"), n.from, n.message, n.read, formatteddate = n.datetimestamp.ToString("yyyy/MM/dd HH:mm") }));
                    }
                case "notification" when Arg(1) == "markasread":
                    {
                        var n = Data.notifications.FirstOrDefault(x => x.id == Arg(2));
                        if (n == null)
                            return Fail("No such notification");
                        n.read = "1";
                        return Ok();
                    }
            }
            return Fail("Unknown request " + r.Method + " " + r.Path, 404);
        }

        // Code types of one estate are records sharing "estate"; their codes are listed and
        // cancelled under any of their ids.
        bool SameEstate(string id, string otherId) =>
            Data.estates.FirstOrDefault(e => e.id == id)?.estate == Data.estates.FirstOrDefault(e => e.id == otherId)?.estate;

        Response CodeRequest(Dictionary<string, string> q)
        {
            string tel = q.GetValueOrDefault("tel"), estateId = q.GetValueOrDefault("estate");
            var estate = Data.estates.FirstOrDefault(e => e.id == estateId);
            if (estate == null || !Data.residents.Any(x => x.mobile == tel && x.estate == estateId))
                return Json(new { result = false, error = "Not a resident", message = "No resident " + tel + " at estate " + estateId });
            var day = string.IsNullOrEmpty(q.GetValueOrDefault("for")) ? DateTime.Today : DateTime.ParseExact(q["for"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var dayText = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (codes.Count(c => c.tel == tel && c.estate == estateId && c.@for == dayText) >= estate.dailyCodeLimit)
                return Json(new { result = false, error = "", message = "Limit exceeded!" });
            int entries = int.Parse(q.GetValueOrDefault("entries") ?? "1", CultureInfo.InvariantCulture);
            bool exitCode = entries == 0 && q.GetValueOrDefault("exit") == "1";
            string authcode;
            do authcode = random.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture);
            while (codes.Any(c => c.authcode == authcode));
            var code = new AccessCode
            {
                authcode = authcode, tel = tel, estate = estateId, @for = dayText, exitCode = exitCode, entriesrequested = exitCode ? 0 : entries,
                message = exitCode
                    ? $"Your {estate.name} exit code is {authcode}, valid on {dayText} for one exit. http://gatepass.example/{authcode}"
                    : $"Your {estate.name} access code is {authcode}, valid on {dayText} for {entries} entr{(entries == 1 ? "y" : "ies")}. http://codelink.example/{authcode}",
            };
            codes.Add(code);
            return Json(new { result = true, code.authcode, code.exitCode, code.message });
        }

        Response Contact(Request r, string user, string idText)
        {
            var mine = Data.panicContacts.Where(c => c.username == user).ToList();
            if (r.Method == "POST")
            {
                if (mine.Count >= 3)
                    return Fail("A profile may have three panic contacts");
                var body = JObject.Parse(r.Body);
                var contact = new PanicContact { id = Data.panicContacts.Select(c => c.id).DefaultIfEmpty(0).Max() + 1, username = user, name = (string)body["name"], mobile = (string)body["mobile"], email = (string)body["email"] };
                Data.panicContacts.Add(contact);
                return Json(new { result = true, message = "Contact added", code = contact.id.ToString(CultureInfo.InvariantCulture) });
            }
            var existing = mine.FirstOrDefault(c => c.id.ToString(CultureInfo.InvariantCulture) == idText);
            if (existing == null)
                return Fail("No such contact");
            if (r.Method == "DELETE")
            {
                Data.panicContacts.Remove(existing);
                return Ok("Contact removed");
            }
            var update = JObject.Parse(r.Body);
            existing.name = (string)update["name"] ?? existing.name;
            existing.mobile = (string)update["mobile"] ?? existing.mobile;
            existing.email = (string)update["email"] ?? existing.email;
            return Ok("Contact updated");
        }

        /// <summary>The messaging and facilities service (/uapi/): its own users, tokens and bookings.</summary>
        Response Messaging(Request r, string path)
        {
            JObject Message() => (JObject)(r.Method == "POST" ? JObject.Parse(r.Body)["Message"] : JObject.Parse(r.Query.GetValueOrDefault("Message") ?? "{}"));
            var message = Message();
            string user = (string)message["UserName"];
            if (path == "signup")
            {
                // A user it holds already keeps its password.
                if (!Data.messagingUsers.ContainsKey(user))
                    Data.messagingUsers[user] = (string)message["Password"];
                return Json(new { Result = "Success", Description = "User created" });
            }
            if (path == "signin")
            {
                if (!Data.messagingUsers.TryGetValue(user ?? "", out var password) || password != (string)message["Password"])
                    return Json(new { Result = "Failed", Description = "Invalid user name or password" }, 401);
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = user;
                return Json(new { Result = "Success", Token = token, AppVersion = (string)message["AppVersion"], AppId = (string)message["AppId"], PlayerId = (string)message["PlayerId"], Profile = new { UserName = user, DisplayName = (string)message["DisplayName"], MSISDN = (string)message["MSISDN"], Email = (string)message["Email"] } });
            }
            // Facilities and bookings need the token signin gave.
            if (!tokens.TryGetValue(r.Headers.GetValueOrDefault("x-access-token") ?? "", out var signedIn) || signedIn != user)
                return Json(new { Result = "Failed", Description = "Not signed in" }, 401);
            if (path == "Facilities")
                return Json(new { Result = "Success", Description = "Facilities", facilities = Data.facilities.Where(f => (string)f["BusinessKey"] == (string)message["BusinessKey"]) });
            if (path == "Bookings")
            {
                string facility = (string)message["FacilityGuidId"];
                if (r.Method == "GET")
                {
                    var from = (string)message["FromDate"];
                    var to = (string)message["ToDate"] + ":59";
                    return Json(new
                    {
                        Result = "Success",
                        Description = "Bookings",
                        Bookings = Data.bookings.Where(b => b.FacilityGuidId == facility && string.CompareOrdinal(b.StartDt, from) >= 0 && string.CompareOrdinal(b.StartDt, to) <= 0)
                            .OrderBy(b => b.StartDt)
                            .Select(b => new { b.BookingGuidId, b.StartDt, b.EndDt, UserBooked = b.UserName == user ? "1" : "0", b.Status, Description = b.Description ?? "null" }),
                    });
                }
                if (r.Method == "POST")
                {
                    string start = (string)message["StartTime"];
                    if (Data.bookings.Any(b => b.FacilityGuidId == facility && b.StartDt == start))
                        return Json(new { Result = "Failed", Description = "That time slot has already been booked." });
                    var booking = new Booking { BookingGuidId = Guid.NewGuid().ToString(), FacilityGuidId = facility, UserName = user, StartDt = start, EndDt = (string)message["EndTime"], Description = string.IsNullOrEmpty((string)message["Description"]) ? null : (string)message["Description"] };
                    Data.bookings.Add(booking);
                    return Json(new { Result = "Success", Description = $"Your booking on {start} has been made.", booking.BookingGuidId, booking.Status });
                }
                if (r.Method == "DELETE")
                {
                    var gone = Data.bookings.RemoveAll(b => b.BookingGuidId == (string)message["BookingGuidId"] && b.UserName == user && b.FacilityGuidId == facility);
                    return gone > 0
                        ? Json(new { Result = "Success", Description = "The booking has been deleted." })
                        : Json(new { Result = "Failed", Description = "No such booking." }, 404);
                }
            }
            return Json(new { Result = "Failed", Description = "Unknown request" }, 404);
        }
    }
}
