/*
 * Prepares the local database used by notification code, initializing it only when Database
 * reports it is not ready, at a path made of the user documents folder and the app's package name
 * with a .sqlite extension.
 */
using System.IO;
using Android.Content;
using GalreBex;

namespace PriviNix.ServiceImplementations.Notifications.Local
{
    public static class StaticHelpers
    {

        public static void EnsureDatabaseExists(Context context)
        {
            if (!Database.Ready)
            {
                Database.InitializeNewDatabase(GenerateDatabasePath(context));
            }
        }

        public static string GenerateDatabasePath(Context context)
        {
            string package = context.PackageManager.GetPackageInfo(context.PackageName, 0).PackageName;
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), package + ".sqlite");
        }
    }
}
