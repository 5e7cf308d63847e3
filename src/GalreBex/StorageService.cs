/*
 * Reports device storage through a platform IStorageService fetched once in the static
 * constructor. It also sizes the app directory by summing file lengths recursively, empties
 * directories of subfolders, and formats byte counts with binary units.
 */
using System.IO;
using Microsoft.Maui.Controls;

namespace GalreBex
{
    public static class StorageService
    {
        static IStorageService PlatformService { get; set; }

        #region Initialisers

        static StorageService()
        {
            PlatformService = DependencyService.Get<IStorageService>();
        }
        #endregion

        #region Services

        public static long GetFreeSpace()
        {
            return PlatformService.GetFreeSpace();
        }

        public static long GetTotalSpace()
        {
            return PlatformService.GetTotalSpace();
        }

        public static long GetUsedSpace()
        {
            return GetDirectorySize(AppSettings.AppDirectory);
        }

        public static long GetDirectorySize(string directory)
        {
            return CalculateDirectorySize(directory);
        }

        public static void PrintDirectory(string directory)
        {
            CalculateDirectorySizeWithDebug(directory);
        }

        /// <summary>
        /// Depth-first sum of the length of every file under the directory. Directory.GetFiles
        /// throws if the directory does not exist.
        /// </summary>
        static long CalculateDirectorySize(string directory, int level = 0)
        {
            long size = 0;

            foreach (var file in Directory.GetFiles(directory))
            {
                var fileInfo = new FileInfo(file);
                size += fileInfo.Length;
            }

            foreach (var subdir in Directory.GetDirectories(directory))
            {
                size += CalculateDirectorySize(subdir, level + 1);
            }

            return size;
        }

        /// <summary>
        /// Builds one "|    " per level as a prefix (level 2 gives two) and returns the same total
        /// as CalculateDirectorySize.
        /// </summary>
        static long CalculateDirectorySizeWithDebug(string directory, int level = 0)
        {
            // Create the prefix string
            int i = 0;
            string prefix = "";
            for (; i < level; i++)
                prefix += "|    ";
            
            long size = 0;

            foreach (var file in Directory.GetFiles(directory))
            {
                var fileInfo = new FileInfo(file);
                size += fileInfo.Length;
            }

            foreach (var subdir in Directory.GetDirectories(directory))
            {
                size += CalculateDirectorySizeWithDebug(subdir, level + 1);
            }

            return size;
        }

        /// <summary>
        /// Deletes every subdirectory of the path but keeps the path itself and the files directly
        /// inside it. A missing path does nothing.
        /// </summary>
        public static void CleanDirectory(string directoryPath)
        {
            if (Directory.Exists(directoryPath)) {
                RecursiveDelete(new DirectoryInfo(directoryPath), false, true);
            }
        }

        static void RecursiveDelete(DirectoryInfo directory, bool deleteBaseDirectory = true, bool isBaseDirectory = true)
        {
            if (directory.Exists)
            {
                foreach (DirectoryInfo dir in directory.EnumerateDirectories())
                {
                    RecursiveDelete(dir, true, false);
                }
                // Uses the non-short-circuit | on bools. Nested directories are always deleted;
                // the base directory only when deleteBaseDirectory is true. Children are recursed
                // first, then Delete(true) removes whatever remains.
                if (!isBaseDirectory | deleteBaseDirectory)
                    directory.Delete(true);
            }
        }

        /// <summary>
        /// Uses binary units with strict greater-than checks, so exactly 1024 prints "1024B". For
        /// example, 3145728 gives "3MB" (f0), and 1610612736 gives "1.50GB" (f2).
        /// </summary>
        public static string ConvertBitesToHumanReadable(long bites)
        {
            if (bites > 1099511627776L)
                return (bites / 1099511627776d).ToString("f2") + "TB";

            if (bites > 1073741824L)
                return (bites / 1073741824d).ToString("f2") + "GB";

            else if (bites > 1048576L)
                return ((bites / 1048576d)).ToString("f0") + "MB";

            else if (bites > 1024L)
                return((bites / 1024d)).ToString("f0") + "KB";

            else
                return (bites).ToString() + "B";
        }
        #endregion
    }
}
