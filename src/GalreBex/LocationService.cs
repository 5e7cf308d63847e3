/*
 * Wraps the platform's geolocation, geocoding and map calls. Every platform Location is turned
 * into a LocationData, and a null result stays null.
 */
using Microsoft.Maui.Devices.Sensors;

namespace GalreBex
{
    /// <summary>
    /// A point on the map, given longitude first.
    /// </summary>
    public class LocationData : Location
    {
        /// <summary>
        /// The arguments are swapped for the base constructor: LocationData(10, 20) has Longitude
        /// 10 and Latitude 20.
        /// </summary>
        public LocationData(double longitude, double latitude) : base(latitude, longitude)
        {
        }

        private LocationData(Location location) : base(location)
        {
        }

        /// <summary>
        /// Null in gives null out, so callers of GetLastKnownLocation and GetCurrentLocation must
        /// handle null.
        /// </summary>
        internal static LocationData From(Location location) => location == null ? null : new LocationData(location);

        public Task OpenInMap() => Map.Default.OpenAsync(this);

        public Task NavigateTo() => Map.Default.OpenAsync(this, new MapLaunchOptions { NavigationMode = NavigationMode.Default });

        /// <summary>
        /// Returns the first placemark, or null when the lookup returns none.
        /// </summary>
        public async Task<Placemark> TryGetAddress() => (await Geocoding.Default.GetPlacemarksAsync(this))?.FirstOrDefault();
    }

    /// <summary>
    /// The phone's position and geocoding; distances in kilometres.
    /// </summary>
    public static class LocationService
    {
        public static async Task<LocationData> GetLastKnownLocation() => LocationData.From(await Geolocation.Default.GetLastKnownLocationAsync());

        public static async Task<LocationData> GetCurrentLocation() => LocationData.From(await Geolocation.Default.GetLocationAsync());

        public static async Task<LocationData> TryParseAddress(string address) => (await TryParseAllAddresses(address)).FirstOrDefault();

        public static async Task<IEnumerable<LocationData>> TryParseAllAddresses(string address) =>
            (await Geocoding.Default.GetLocationsAsync(address))?.Select(LocationData.From).ToList() ?? new List<LocationData>();

        public static double CalculateDistance(LocationData start, LocationData end) => Location.CalculateDistance(start, end, DistanceUnits.Kilometers);
    }
}
