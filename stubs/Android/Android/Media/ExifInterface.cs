// Stand-in for android.media.ExifInterface (Mono.Android's Android.Media.ExifInterface): reads the
// orientation tag (0x0112) of IFD0 from the EXIF block (APP1 segment) of a JPEG file.
using System.IO;

namespace Android.Media
{
    public class ExifInterface
    {
        public const string TagOrientation = "Orientation";

        const int OrientationTag = 0x0112;

        readonly int? orientation;

        public ExifInterface(string filename)
        {
            using (var stream = File.OpenRead(filename))
            {
                orientation = ReadOrientation(stream);
            }
        }

        /// <summary>The tag's value, or defaultValue when the file has no such tag.</summary>
        public int GetAttributeInt(string tag, int defaultValue)
        {
            if (tag == TagOrientation && orientation.HasValue)
            {
                return orientation.Value;
            }
            return defaultValue;
        }

        /// <summary>Walks the JPEG segments up to the image data; null when there is no orientation tag.</summary>
        static int? ReadOrientation(Stream stream)
        {
            var reader = new BinaryReader(stream);
            if (stream.Length < 4 || reader.ReadByte() != 0xFF || reader.ReadByte() != 0xD8)
            {
                return null;
            }
            while (stream.Position + 4 <= stream.Length)
            {
                if (reader.ReadByte() != 0xFF)
                {
                    return null;
                }
                int marker = reader.ReadByte();
                while (marker == 0xFF)
                {
                    marker = reader.ReadByte();
                }
                // Start of scan or end of image: the metadata segments are all before them.
                if (marker == 0xDA || marker == 0xD9)
                {
                    return null;
                }
                int length = (reader.ReadByte() << 8) | reader.ReadByte();
                if (length < 2 || stream.Position + length - 2 > stream.Length)
                {
                    return null;
                }
                var segment = reader.ReadBytes(length - 2);
                if (marker == 0xE1)
                {
                    var found = ReadOrientationFromExif(segment);
                    if (found.HasValue)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// An APP1 segment: "Exif\0\0", then a TIFF header (byte order "II" or "MM", 42, the offset of
        /// IFD0), then IFD0: a count and 12-byte entries of tag, type, count and value.
        /// </summary>
        static int? ReadOrientationFromExif(byte[] segment)
        {
            if (segment.Length < 14 || segment[0] != 'E' || segment[1] != 'x' || segment[2] != 'i'
                || segment[3] != 'f' || segment[4] != 0 || segment[5] != 0)
            {
                return null;
            }
            const int tiff = 6;
            bool little;
            if (segment[tiff] == 'I' && segment[tiff + 1] == 'I')
            {
                little = true;
            }
            else if (segment[tiff] == 'M' && segment[tiff + 1] == 'M')
            {
                little = false;
            }
            else
            {
                return null;
            }

            int U16(int at) => little ? segment[at] | (segment[at + 1] << 8) : (segment[at] << 8) | segment[at + 1];
            long U32(int at) => little
                ? (uint)(segment[at] | (segment[at + 1] << 8) | (segment[at + 2] << 16) | (segment[at + 3] << 24))
                : (uint)((segment[at] << 24) | (segment[at + 1] << 16) | (segment[at + 2] << 8) | segment[at + 3]);

            if (U16(tiff + 2) != 42)
            {
                return null;
            }
            var ifd = tiff + U32(tiff + 4);
            if (ifd + 2 > segment.Length)
            {
                return null;
            }
            var count = U16((int)ifd);
            for (var i = 0; i < count; i++)
            {
                var entry = (int)ifd + 2 + i * 12;
                if (entry + 12 > segment.Length)
                {
                    return null;
                }
                if (U16(entry) == OrientationTag)
                {
                    // Type 3 is SHORT: the value sits in the first two bytes of the value field.
                    var type = U16(entry + 2);
                    return type == 3 ? U16(entry + 8) : (int)U32(entry + 8);
                }
            }
            return null;
        }
    }
}
