/*
 * Helpers for the page bridge: they wrap values and exceptions as JSResult, read positional
 * arguments and check text as JSON or XML.
 */
using System.Collections.Specialized;
using System.Xml;
using GalreBex.WebJSAPI;
using Newtonsoft.Json.Linq;

namespace GalreBex
{
    public static class JSExtensions
    {
        /// <summary>
        /// Wraps a value for the page; null becomes the literal null.
        /// </summary>
        public static JSResult ToJSResult(this object value)
        {
            // Order matters. Null comes first and becomes the literal null. Strings must come
            // before the catch-all to reach JSResult's string constructor.
            return value switch
            {
                null => new JSResult("null", true),
                string text => new JSResult(text),
                _ => new JSResult(value)
            };
        }

        public static JSResult ToJSResult(this Exception error)
        {
            return new JSResult(error);
        }

        /// <summary>
        /// The positional arguments "0", "1", ... in order, up to the first missing one.
        /// </summary>
        public static IEnumerable<string> GetParamArray(this NameValueCollection args)
        {
            // Stops at the first gap: keys "0", "1" and "3" yield only the first two. The sequence
            // is lazy, so args is read as it is enumerated.
            for (var i = 0; args[i.ToString()] != null; i++)
            {
                yield return args[i.ToString()];
            }
        }

        public static bool IsValidJson(this string text)
        {
            try
            {
                // A bare number such as 42 is a valid JToken, so it passes.
                JToken.Parse(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsValidXml(this string text)
        {
            try
            {
                new XmlDocument().LoadXml(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
