// Stand-in for the shared common library: its helpers.
using System;
using System.Globalization;

namespace ObdeNix.Common.Helpers
{
    public static class Utils
    {
        /// <summary>Reads "yyyy-MM-dd HH:mm:ss" or ISO 8601; DateTime.MinValue for anything else.</summary>
        public static DateTime ConvertStringToDateTime(string text)
        {
            DateTime value;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value) ? value : DateTime.MinValue;
        }
    }
}
