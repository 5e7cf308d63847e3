/*
 * Formats and parses the server's date strings with the invariant culture, so results don't depend
 * on the device's language.
 */
using System.Globalization;

namespace GalreBex
{
    /// <summary>
    /// Dates as the server writes them: UTC, "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public static class DateUtil
    {
        public const string MySQLDateTime = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Read from the device clock, in UTC.
        /// </summary>
        public static DateTime ServerTimeNow => DateTime.UtcNow;

        public static string ServerNowString => ToSqlDateString(ServerTimeNow);

        public static string ToSqlDateString(DateTime date) => date.ToString(MySQLDateTime, CultureInfo.InvariantCulture);

        public static DateTime ToDateTime(string date) => ToDateTime(date, MySQLDateTime);

        public static DateTime ToDateTime(string date, string format)
        {
            if (DateTime.TryParseExact(date, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                return result;
            // Strings not in the exact format go to a general invariant parse, which throws
            // FormatException when that also fails.
            return DateTime.Parse(date, CultureInfo.InvariantCulture);
        }

        public static string ToPrettyDate(DateTime date) => date.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
    }
}
