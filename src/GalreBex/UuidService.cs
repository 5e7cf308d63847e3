/*
 * Exposes the platform IUuidService's DeviceID, with the service fetched once from
 * DependencyService in the static constructor.
 */
using Microsoft.Maui.Controls;

namespace GalreBex
{
    public static class UuidService
    {
        static IUuidService ServiceImplementation { get; set; }
        public static string DeviceID { get { return ServiceImplementation.DeviceID; } }
        static UuidService()
        {
            ServiceImplementation = DependencyService.Get<IUuidService>();
        }
    }
}
