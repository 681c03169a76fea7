namespace Common.Helper
{
    public static class PosRevHelper
    {
        /// <summary>
        /// Makes a text safe inside a device command: null gives "", the quote that delimits the
        /// texts of a command becomes a space, and line breaks are removed.
        /// </summary>
        public static string CleanInputPosRev(this string text)
        {
            if (text == null)
                return "";
            return text.Replace("'", " ").Replace("\r", "").Replace("\n", "");
        }
    }
}
