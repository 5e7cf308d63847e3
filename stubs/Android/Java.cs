// Stands in for the Java.* bindings of Mono.Android (Java.Lang, Java.IO, Java.Interop, Java.Security, Java.Util, Java.Nio):
// the members the app calls, as plain .NET.
using System.Security.Cryptography;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public interface ICharSequence
    {
    }

    public class String : Object, ICharSequence
    {
        readonly string value;

        public String(string value)
        {
            this.value = value;
        }

        public override string ToString() => value;
    }

    public class IndexOutOfBoundsException : System.Exception
    {
        public IndexOutOfBoundsException(string message) : base(message)
        {
        }
    }

    public class IllegalArgumentException : System.Exception
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    // The process is not ended: the exit is recorded and announced so the device stand-in can close the app.
    public static class JavaSystem
    {
        public static int? ExitCode { get; private set; }

        public static event Action<int> Exited;

        public static void Exit(int status)
        {
            ExitCode = status;
            Exited?.Invoke(status);
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public File(File parent, string child) : this(System.IO.Path.Combine(parent.Path, child))
        {
        }

        public string Path { get; }

        /// <summary>
        /// Path.GetFullPath also collapses "." and ".." segments, which Java's getAbsolutePath
        /// leaves in place.
        /// </summary>
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public override string ToString() => Path;
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Java.Security
{
    public class MessageDigest : Java.Lang.Object
    {
        readonly IncrementalHash hash;

        MessageDigest(HashAlgorithmName name)
        {
            hash = IncrementalHash.CreateHash(name);
        }

        public static MessageDigest GetInstance(string algorithm)
        {
            switch (algorithm.ToUpperInvariant().Replace("-", ""))
            {
                case "SHA":
                case "SHA1":
                    return new MessageDigest(HashAlgorithmName.SHA1);
                case "SHA256":
                    return new MessageDigest(HashAlgorithmName.SHA256);
                case "MD5":
                    return new MessageDigest(HashAlgorithmName.MD5);
                // Java's getInstance throws NoSuchAlgorithmException and also knows names such as
                // SHA-384 and SHA-512; this stub accepts only the names above, after upper-casing
                // and dropping dashes, and throws ArgumentException for any other.
                default:
                    throw new ArgumentException($"{algorithm} MessageDigest not available");
            }
        }

        public void Update(byte[] input) => hash.AppendData(input);

        public byte[] Digest() => hash.GetHashAndReset();
    }
}

namespace Java.Util
{
    public class TimeZone : Java.Lang.Object
    {
        public static TimeZone Default => new TimeZone { ID = TimeZoneInfo.Local.Id };

        public string ID { get; private set; }
    }
}

// Imported (unused) by SignatureUtils.cs.
namespace Java.Nio.Charset
{
    public class Charset : Java.Lang.Object
    {
    }
}
