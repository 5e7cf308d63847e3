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
