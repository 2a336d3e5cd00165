// Stand-in for Xamarin.Forms.Platform.Android.ImageLoaderSourceHandler: loads the picture of an image
// source (a uri, a stream or a file) into a Bitmap.
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;

namespace Xamarin.Forms.Platform.Android
{
    public sealed class ImageLoaderSourceHandler
    {
        /// <summary>The picture, or null when the source gives none.</summary>
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default)
        {
            if (imagesource is FileImageSource file)
            {
                return await Task.Run(() => BitmapFactory.DecodeFile(file.File), cancelationToken);
            }
            // A UriImageSource is no IStreamImageSource in Forms 5: it downloads through its own GetStreamAsync.
            var uriSource = imagesource as UriImageSource;
            var streamSource = imagesource as IStreamImageSource;
            if (uriSource != null || streamSource != null)
            {
                using (var stream = uriSource != null ? await uriSource.GetStreamAsync(cancelationToken) : await streamSource.GetStreamAsync(cancelationToken))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    var copy = new MemoryStream();
                    await stream.CopyToAsync(copy, cancelationToken);
                    copy.Position = 0;
                    return BitmapFactory.DecodeStream(copy);
                }
            }
            return null;
        }
    }
}
