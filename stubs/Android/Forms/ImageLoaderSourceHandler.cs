// Stand-in for Xamarin.Forms.Platform.Android.ImageLoaderSourceHandler: loads the picture of an image
// source into a Bitmap. The app gives it only uri sources (pictures on the server), so it loads those.
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;

namespace Xamarin.Forms.Platform.Android
{
    public sealed class ImageLoaderSourceHandler
    {
        /// <summary>The picture of a uri source, or null when it gives none (or the source is no uri).</summary>
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default)
        {
            if (!(imagesource is UriImageSource uriSource))
            {
                return null;
            }
            using (var stream = await uriSource.GetStreamAsync(cancelationToken))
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
    }
}
