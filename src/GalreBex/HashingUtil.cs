using System.Security.Cryptography;
using System.Text;

namespace GalreBex.Utilities
{
    /// <summary>
    /// Stable IDs from strings: the same text gives the same ID on every run and device.
    /// </summary>
    public static class HashingUtil
    {
        public static long HashToLong(string text)
        {
            return BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")), 0) & long.MaxValue;
        }

        public static long HashToLong(string text, long max, long min)
        {
            return min + HashToLong(text) % (max - min);
        }

        /// <summary>
        /// Locally created records take negative IDs until the server gives them their own.
        /// </summary>
        public static long HashToNegativeLong(string text)
        {
            return -1 - HashToLong(text) % (long.MaxValue - 1);
        }
    }
}
