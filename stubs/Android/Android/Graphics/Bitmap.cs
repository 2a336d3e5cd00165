// Stand-in for android.graphics.Bitmap (Mono.Android's Android.Graphics.Bitmap): decoded pixels held in a
// SkiaSharp SKBitmap, scaled and encoded as JPEG with SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap
    {
        internal Bitmap(SKBitmap pixels)
        {
            Pixels = pixels;
        }

        /// <summary>The decoded pixels.</summary>
        internal SKBitmap Pixels { get; }

        public int Width => Pixels.Width;

        public int Height => Pixels.Height;

        /// <summary>A new bitmap of the given size; filter chooses smooth scaling over nearest pixel.</summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (dstWidth <= 0 || dstHeight <= 0)
            {
                throw new ArgumentException("width and height must be > 0");
            }
            var info = new SKImageInfo(dstWidth, dstHeight, src.Pixels.ColorType, src.Pixels.AlphaType);
            var scaled = src.Pixels.Resize(info, filter ? SKFilterQuality.Medium : SKFilterQuality.None);
            return new Bitmap(scaled);
        }

        /// <summary>Encodes the picture into the stream with the quality 0-100.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var image = SKImage.FromBitmap(Pixels))
            using (var data = image.Encode(format.Format, quality))
            {
                if (data == null)
                {
                    return false;
                }
                data.SaveTo(stream);
                return true;
            }
        }

        /// <summary>Frees the pixels; the bitmap is not drawn or encoded again after this.</summary>
        public void Recycle()
        {
            Pixels.Dispose();
        }

        public sealed class CompressFormat
        {
            public static readonly CompressFormat Jpeg = new CompressFormat(SKEncodedImageFormat.Jpeg);

            CompressFormat(SKEncodedImageFormat format)
            {
                Format = format;
            }

            internal SKEncodedImageFormat Format { get; }
        }
    }
}
