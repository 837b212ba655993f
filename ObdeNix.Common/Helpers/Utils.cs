/*
 * Parses date-time text by invariant-culture rules, independent of regional settings.
 */
using System;
using System.Globalization;

namespace ObdeNix.Common.Helpers
{
    public class Utils
    {
        public static DateTime ConvertStringToDateTime(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
