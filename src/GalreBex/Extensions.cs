using Microsoft.Data.Sqlite;

namespace GalreBex
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True for reference types and Nullable value types: those columns may hold NULL.
        /// </summary>
        public static bool IsNullable(this Type type)
        {
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }

        /// <summary>
        /// The sequence followed by one more item.
        /// </summary>
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> source, T item)
        {
            return source.Append(item);
        }
    }

    public static class ReaderExtensions
    {
        /// <summary>
        /// The column's value read with the reader's own conversion to the type, or to the type
        /// under a Nullable.
        /// </summary>
        public static object GetFieldValue(this SqliteDataReader reader, int ordinal, Type type)
        {
            return typeof(SqliteDataReader).GetMethod(nameof(SqliteDataReader.GetFieldValue)).MakeGenericMethod(Nullable.GetUnderlyingType(type) ?? type).Invoke(reader, new object[] { ordinal });
        }
    }

    public static class StringExtensions
    {
        public static bool StartsWith(this string text, string value, bool ignoreCase = false)
        {
            return text.StartsWith(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        public static bool EndsWith(this string text, string value, bool ignoreCase = false)
        {
            return text.EndsWith(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }

    public static class ColorExtensions
    {
        /// <summary>
        /// The same hue and saturation with light and dark swapped, for dark mode.
        /// </summary>
        public static Color InvertLuminosity(this Color color)
        {
            return color.WithLuminosity(1 - color.GetLuminosity());
        }
    }
}
