/*
 * Decodes the base64 once into bytes; each stream request gets a fresh MemoryStream over those
 * bytes, so the image can be reloaded.
 */
using Xamarin.Forms;
using System;
using System.IO;

namespace RalsaVel.Util
{
    public static class ImageUtil
    {

        public static ImageSource ImageSourceFromBase64(string base64picture)
        {
            byte[] imageBytes = Convert.FromBase64String(base64picture);
            return ImageSource.FromStream(() => new MemoryStream(imageBytes));
        }
    }
}
