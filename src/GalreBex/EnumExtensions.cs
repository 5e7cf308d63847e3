/*
 * Extension helpers that read DescriptionAttribute text from enum members and format ErrorType
 * values as error codes.
 */
using System;

namespace GalreBex
{
    public static class EnumExtensions
    {
        public static string? GetDescription(this Enum value)
        {
            if (value == null)
            {
                return null;
            }
            var type = value.GetType();
            if (!type.IsEnum)
            {
                throw new ApplicationException("Value parameter must be an enum.");
            }
            var field = type.GetField(value.ToString());
            var attributes = field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            // No attribute gives an empty string; several are joined into a numbered list of their
            // string forms, e.g. "1. first\n2. second".
            if (attributes == null || attributes.Length == 0)
            {
                return "";
            }
            if (attributes.Length > 1)
            {
                var output = $"1. {attributes[0]}";
                for (var i = 1; i < attributes.Length; i++)
                {
                    output += $"\n{i + 1}. {attributes[i]}";
                }
                return output;
            }
            return attributes[0].ToString();
        }

        public static string GetErrorCode(this ErrorType code)
        {
            // D4 pads to at least four digits: 42 becomes "E0042", while 12345 stays "E12345".
            return "E" + ((int)code).ToString("D4");
        }
    }
}
