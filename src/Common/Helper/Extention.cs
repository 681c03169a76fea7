using System.Globalization;

namespace Common.Helper.Extention
{
    /// <summary>
    /// String extensions used by the registers.
    /// </summary>
    public static class Extention
    {
        /// <summary>
        /// True for null, empty or white space.
        /// </summary>
        public static bool IsNullOrEmpties(this string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        public static long? ToLongOrNull(this string text)
        {
            long value;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            return null;
        }

        public static int? ToIntOrNull(this string text)
        {
            int value;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            return null;
        }

        /// <summary>
        /// The first length characters, or the whole text when it is shorter.
        /// </summary>
        public static string Left(this string text, int length)
        {
            return text.Length <= length ? text : text.Substring(0, length);
        }
    }
}
