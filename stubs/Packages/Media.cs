// Stands in for Xam.Plugin.Media (the members the app calls). The camera and the photo library are the folder named by the
// environment variable DEVICE_CAMERA_DIR: its newest picture is the one taken or picked. No folder: no camera; no picture: null,
// as a cancelled pick gives. Pictures are handed over as they are (not resized, recompressed or rotated).
namespace Plugin.Media.Abstractions
{
    public enum CameraDevice
    {
        Rear,
        Front
    }

    public enum PhotoSize
    {
        Full,
        MaxWidthHeight
    }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public bool SaveToAlbum { get; set; }
        public bool RotateImage { get; set; }
        public bool AllowCropping { get; set; }
        public int CompressionQuality { get; set; } = 100;
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
        public int CustomPhotoSize { get; set; } = 100;
        public CameraDevice DefaultCamera { get; set; }
    }

    public class PickMediaOptions
    {
        public int CompressionQuality { get; set; } = 100;
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
    }

    public class MediaFile(string path)
    {
        public string Path => path;

        public Stream GetStream() => File.OpenRead(path);

        public Stream GetStreamWithImageRotatedForExternalStorage() => GetStream();
    }

    public interface IMedia
    {
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
    }
}

namespace Plugin.Media
{
    using Plugin.Media.Abstractions;

    public static class CrossMedia
    {
        public static IMedia Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation : IMedia
    {
        private static readonly string[] PictureTypes = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic"];

        private static string Folder => Environment.GetEnvironmentVariable("DEVICE_CAMERA_DIR");

        public bool IsCameraAvailable => Directory.Exists(Folder);

        public bool IsTakePhotoSupported => true;

        public bool IsPickPhotoSupported => true;

        // With a Directory the picture is kept in that folder under the app's documents folder, as the phone's plugin keeps it.
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            string source = Newest();
            if (source == null || string.IsNullOrEmpty(options?.Directory))
                return Task.FromResult(source == null ? null : new MediaFile(source));

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), options.Directory);
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, Path.GetFileName(source));
            File.Copy(source, target, true);
            return Task.FromResult(new MediaFile(target));
        }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) =>
            Task.FromResult(Newest() is string path ? new MediaFile(path) : null);

        private static string Newest() => Pictures().FirstOrDefault();

        /// <summary>The pictures in the camera's folder, newest first (the scanner's camera sees each of them).</summary>
        internal static IEnumerable<string> Pictures() => !Directory.Exists(Folder) ? [] : new DirectoryInfo(Folder).EnumerateFiles()
            .Where(f => PictureTypes.Contains(f.Extension.ToLowerInvariant()))
            .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName);
    }
}
