 /*
  * Holds a Font Awesome glyph as a string for icon text.
  */
 namespace RalsaVel.Controls
{
    public static class FontAwesomeUnicodeValues
    {
        public static string sync_alt = "\uf2f1";
    }
}
