// Stand-in for android.graphics.BitmapFactory (Mono.Android's Android.Graphics.BitmapFactory): decodes
// JPEG, PNG and the other formats SkiaSharp reads; null when the bytes are no picture, as on Android.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public static class BitmapFactory
    {
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            using (var stream = new MemoryStream(data, offset, length))
            {
                return DecodeStream(stream);
            }
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            var pixels = SKBitmap.Decode(stream);
            return pixels == null ? null : new Bitmap(pixels);
        }
    }
}
