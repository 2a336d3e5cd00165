/*
 * Makes a string usable as a file name by turning each path-reserved character and each newline
 * into an underscore, so "a/b:c?" becomes "a_b_c_".
 */
using System;

namespace RalsaVel.Util
{
    public class FileUtil
    {
        public static string RemoveReservedCharacters(string filename)
        {
            return filename.Replace("\\", "_").Replace("/", "_").Replace("<", "_")
                .Replace(">", "_").Replace(":", "_").Replace("\"", "_").Replace("|", "_")
                .Replace("?", "_").Replace("*", "_")
                .Replace("\n", "_");
        }
    }
}
