// Stand-in for the Plugin.Media NuGet package (Xam.Plugin.Media): CrossMedia.Current.TakePhotoAsync and
// PickPhotoAsync with their options, MediaFile and MediaPermissionException. The camera takes the picture
// the device console gave it (Stubs.Phone.CameraFile) and stores it in the phone's Pictures folder under
// the directory and name the options ask for; the gallery hands out a copy of Stubs.Phone.GalleryFile.
// The picture is stored as it is: PhotoSize, CompressionQuality and RotateImage are not applied.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using Stubs;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        /// <summary>
        /// Takes a picture. Returns null when the user backs out of the camera (no picture given to
        /// the phone); throws MediaPermissionException when the app may not use the camera.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            if (!Phone.CameraPermission)
            {
                throw new MediaPermissionException("The app has no permission to use the camera.");
            }
            if (Phone.CameraFile == null)
            {
                return Task.FromResult<MediaFile>(null);
            }

            string name = options?.Name;
            if (string.IsNullOrEmpty(name))
            {
                name = "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";
            }
            return Task.FromResult(Store(Phone.CameraFile, options?.Directory ?? "", name));
        }

        /// <summary>
        /// Picks a picture from the gallery. Returns null when the user backs out (no picture given to
        /// the phone). The picture is copied into the app's storage, as a picked gallery item arrives
        /// as content and not as a file the app may change.
        /// </summary>
        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            if (Phone.GalleryFile == null)
            {
                return Task.FromResult<MediaFile>(null);
            }

            return Task.FromResult(Store(Phone.GalleryFile, "temp", Path.GetFileName(Phone.GalleryFile)));
        }

        /// <summary>Copies the picture to the folder (relative to the phone's Pictures folder) under the name.</summary>
        static MediaFile Store(string picture, string folder, string name)
        {
            string directory = Path.Combine(Phone.DataDirectory, "Pictures", folder);
            Directory.CreateDirectory(directory);
            string path = UniquePath(Path.Combine(directory, name));
            File.Copy(picture, path);
            return new MediaFile(path);
        }

        /// <summary>A file that exists already is kept; the new one gets a number after its name.</summary>
        static string UniquePath(string path)
        {
            string directory = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(directory, name + "_" + i + extension);
            }
            return path;
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Medium,
        Full
    }

    public class StoreCameraMediaOptions
    {
        /// <summary>Folder of the picture, relative to the phone's Pictures folder.</summary>
        public string Directory { get; set; }
        public string Name { get; set; }
        public int CompressionQuality { get; set; } = 100;
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
    }

    public class PickMediaOptions
    {
        public bool RotateImage { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class MediaPermissionException : Exception
    {
        public MediaPermissionException(string message) : base(message)
        {
        }
    }
}
