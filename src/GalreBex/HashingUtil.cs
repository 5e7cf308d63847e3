using System.Security.Cryptography;
using System.Text;

namespace GalreBex.Utilities
{
    /// <summary>
    /// Stable IDs from strings: the same text gives the same ID on every run and device.
    /// </summary>
    public static class HashingUtil
    {
        /// <summary>
        /// A local resource's ID, the same as ResourceManager's lookup of that file name gives.
        /// </summary>
        public static long HashToLong(string text)
        {
            return HashToLong(text, 1000000000, 0);
        }

        public static long HashToLong(string text, long max, long min)
        {
            return min + Hash(text) % (max - min);
        }

        static long Hash(string text)
        {
            return BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")), 0) & long.MaxValue;
        }

        /// <summary>
        /// Locally created records take negative IDs until the server gives them their own.
        /// </summary>
        public static long HashToNegativeLong(string text)
        {
            return -1 - Hash(text) % (long.MaxValue - 1);
        }
    }
}
