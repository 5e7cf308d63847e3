/*
 * Reports storage figures for the file system that holds AppSettings.AppDirectory. GetFreeSpace
 * takes a fresh snapshot on each call, and GetTotalSpace reads whichever snapshot is newest.
 */
using Android.OS;
using GalreBex;

namespace PriviNix
{
    public class StorageServiceImplementation : IStorageService
    {
        private StatFs FileSystem { get; set; }

        public StorageServiceImplementation()
        {
            FileSystem = new StatFs(AppSettings.AppDirectory);
        }

        public long GetFreeSpace()
        {
            FileSystem = new StatFs(AppSettings.AppDirectory);
            return FileSystem.AvailableBytes;
        }

        public long GetTotalSpace()
        {
            return FileSystem.TotalBytes;
        }
    }
}
