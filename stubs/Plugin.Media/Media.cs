// Stand-in for Xam.Plugin.Media: the phone's camera takes a blank photo and saves it in the
// phone's data folder (Directory under it), as the real camera app saves its picture.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }

    public enum CameraDevice { Rear, Front }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public bool SaveToAlbum { get; set; }
        public int CompressionQuality { get; set; }
        public int CustomPhotoSize { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
        public CameraDevice DefaultCamera { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path) => Path = path;

        public string Path { get; }
    }

    public interface IMedia
    {
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new Camera();

        class Camera : IMedia
        {
            // A 1x1 white PNG: the blank picture this camera stand-in takes.
            const string BlankPhoto = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==";

            /// <summary>
            /// Unlike Xam.Plugin.Media, which opens the camera app and honours size, quality, album
            /// and camera options, this writes one fixed image, ignores those options and never
            /// returns null.
            /// </summary>
            public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
            {
                if (Permissions.Answer(nameof(Permissions.Camera)) != PermissionStatus.Granted)
                    throw new MediaPermissionException("Camera permission was not granted");
                var folder = System.IO.Path.Combine(FileSystem.AppDataDirectory, options.Directory ?? "Pictures");
                Directory.CreateDirectory(folder);
                var path = System.IO.Path.Combine(folder, $"IMG_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                File.WriteAllBytes(path, Convert.FromBase64String(BlankPhoto));
                Devices.Use("camera", "photo saved as " + path);
                return Task.FromResult(new MediaFile(path));
            }
        }
    }

    public class MediaPermissionException : Exception
    {
        public MediaPermissionException(string message) : base(message) { }
    }
}
