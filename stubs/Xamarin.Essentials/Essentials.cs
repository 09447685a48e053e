// Stand-in for the device parts of Xamarin.Essentials (the served package throws on this platform).
// Preferences are really kept (a JSON file in the phone's data folder), and so are the values of
// secure storage (a file of their own); distances are real great-circle maths. GPS, permissions,
// share sheet, mail app and dialer are devices: the phone stand-in (stubs/Phone) sets their state
// and hears what they are handed through Devices.Used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    /// <summary>Hook of the phone stand-in: every device the app hands something to reports here.</summary>
    public static class Devices
    {
        public static event Action<string, string> Used;

        public static void Use(string device, string what) => Used?.Invoke(device, what);
    }

    public static class FileSystem
    {
        /// <summary>The phone's data folder; the phone stand-in sets it.</summary>
        public static string AppDataDirectory { get; set; } = Path.GetTempPath();
    }

    public static class Preferences
    {
        static readonly object gate = new object();
        static Dictionary<string, string> values;
        static string loadedFrom;

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

        static string Read(string key)
        {
            lock (gate)
            {
                Load();
                return values.TryGetValue(key, out var value) ? value : null;
            }
        }

        static void Write(string key, string value)
        {
            lock (gate)
            {
                Load();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Directory.CreateDirectory(FileSystem.AppDataDirectory);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
        }

        static void Load()
        {
            if (values != null && loadedFrom == FilePath)
                return;
            loadedFrom = FilePath;
            values = File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        public static string Get(string key, string defaultValue) => Read(key) ?? defaultValue;

        public static int Get(string key, int defaultValue) =>
            int.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

        public static bool Get(string key, bool defaultValue) =>
            bool.TryParse(Read(key), out var v) ? v : defaultValue;

        public static DateTime Get(string key, DateTime defaultValue) =>
            long.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? DateTime.FromBinary(v) : defaultValue;

        public static void Set(string key, string value) => Write(key, value);

        public static void Set(string key, int value) => Write(key, value.ToString(CultureInfo.InvariantCulture));

        public static void Set(string key, bool value) => Write(key, value.ToString());

        public static void Set(string key, DateTime value) => Write(key, value.ToBinary().ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The device's secure storage. A phone keeps these values encrypted under a key of its
    /// keystore, a device part; this stand-in keeps them apart from the preferences, in their own
    /// file in the phone's data folder.
    /// </summary>
    public static class SecureStorage
    {
        static readonly object gate = new object();

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "securestorage.json");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();

        public static Task<string> GetAsync(string key)
        {
            lock (gate)
                return Task.FromResult(Load().TryGetValue(key, out var value) ? value : null);
        }

        /// <summary>
        /// Unlike Xamarin.Essentials, which throws ArgumentNullException for a blank key or a null
        /// value, this stub stores the pair as given. A null value is written to the file and read
        /// back as null.
        /// </summary>
        public static Task SetAsync(string key, string value)
        {
            lock (gate)
            {
                var values = Load();
                values[key] = value;
                Directory.CreateDirectory(FileSystem.AppDataDirectory);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
            }
            return Task.CompletedTask;
        }
    }

    public static class AppInfo
    {
        public static string PackageName { get; set; }
        public static string Name { get; set; }
    }

    public static class VersionTracking
    {
        public static string CurrentVersion { get; set; }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        /// <summary>The phone's answer per permission name (Camera, LocationWhenInUse, Photos).</summary>
        public static Func<string, PermissionStatus> Answer { get; set; } = _ => PermissionStatus.Granted;

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            Task.FromResult(Answer(typeof(TPermission).Name));

        /// <summary>
        /// The status is always Answer's value for the type name, so a request shows no prompt and
        /// cannot change the status. On a phone, the request prompts the user and may grant the
        /// permission.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            Devices.Use("permissions", "asked for " + typeof(TPermission).Name);
            return Task.FromResult(Answer(typeof(TPermission).Name));
        }

        public abstract class BasePermission { }
        public class Camera : BasePermission { }
        public class LocationWhenInUse : BasePermission { }
        public class Photos : BasePermission { }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public static class Geolocation
    {
        /// <summary>The phone's GPS fix, moved by the phone stand-in; null when it has none.</summary>
        public static Location Position { get; set; }

        /// <summary>
        /// The request's accuracy and timeout are ignored here, and a fix with no accuracy is given
        /// 5. The library asks the device for a fix within the request's limits.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            if (Permissions.Answer(nameof(Permissions.LocationWhenInUse)) != PermissionStatus.Granted)
                throw new PermissionException("Location permission was not granted");
            var fix = Position;
            return Task.FromResult(fix == null ? null : new Location(fix.Latitude, fix.Longitude) { Accuracy = fix.Accuracy ?? 5 });
        }
    }

    public enum DistanceUnits { Kilometers, Miles }

    public class Location
    {
        const double EarthRadiusKm = 6371;

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Accuracy { get; set; }

        /// <summary>Great-circle (haversine) distance.</summary>
        public static double CalculateDistance(Location from, Location to, DistanceUnits units)
        {
            double Rad(double degrees) => degrees * Math.PI / 180;
            var dLat = Rad(to.Latitude - from.Latitude);
            var dLon = Rad(to.Longitude - from.Longitude);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(Rad(from.Latitude)) * Math.Cos(Rad(to.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            var km = EarthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return units == DistanceUnits.Miles ? UnitConverters.KilometersToMiles(km) : km;
        }
    }

    public static class UnitConverters
    {
        const double MetersPerMile = 1609.344;

        public static double KilometersToMiles(double kilometers) => kilometers * 1000 / MetersPerMile;

        public static double MilesToMeters(double miles) => miles * MetersPerMile;
    }

    public class ShareTextRequest
    {
        public string Subject { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
    }

    public static class Share
    {
        /// <summary>
        /// The subject is dropped: only the title and text reach Devices.Used, and no share sheet
        /// opens as it does with the library.
        /// </summary>
        public static Task RequestAsync(ShareTextRequest request)
        {
            Devices.Use("share", $"{request.Title}: {request.Text}");
            return Task.CompletedTask;
        }
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; } = new List<string>();
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            var attached = string.Join(", ", message.Attachments.ConvertAll(a => Path.GetFileName(a.FullPath)));
            Devices.Use("mail", $"to {string.Join("; ", message.To ?? new List<string>())} | subject {message.Subject} | {message.Body} | attached [{attached}]");
            return Task.CompletedTask;
        }
    }

    public static class PhoneDialer
    {
        /// <summary>
        /// A null or blank number is passed on as is, where the library throws
        /// ArgumentNullException.
        /// </summary>
        public static void Open(string number) => Devices.Use("dialer", number);
    }
}
