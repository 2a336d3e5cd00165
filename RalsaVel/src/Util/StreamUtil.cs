/*
 * Reads a stream from its current position to its end into a byte array.
 */
using System.IO;

namespace RalsaVel.Util
{
    public static class StreamUtil
    {
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                // Reads up to 16 KB at a time until Read returns 0, so a 40 KB stream takes reads
                // of 16, 16 and 8 KB and then a zero read ends the loop.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

    }

}
