/*
 * Gives web scripts access to location services: current or last known position, address lookups
 * in both directions, the distance between two points, and opening a map or navigation.
 * HandleRequest dequeues the call name and builds LocationData values from longitude and latitude
 * strings via CreateLocation. It then forwards to LocationService or to methods on LocationData.
 * When coordinates are absent, CreateLocation substitutes the device's current location.
 */
namespace GalreBex.WebJSAPI;

using Microsoft.Maui.Devices.Sensors;
using System.Collections.Specialized;

public class LocationAPI : IJSInvokeable
{
    public async Task<JSResult> HandleRequest(Queue<String> invocationList, NameValueCollection args, MimetraAPI? caller = null)
    {
        JSResult? result                = null;
        invocationList.TryDequeue(out String? nextCall);

        switch(nextCall)
        {                
            case "getLastKnownLocation": 
                var lastLoc = await GetLastKnownLocation();
                result = lastLoc.ToJSResult();
                break;

            case "getCurrentLocation":
                var curLoc = await GetCurrentLocation();
                result = curLoc.ToJSResult();
                break;

            case "tryParseAddress":
                // This returns one LocationData, which may be null, for the text.
                // tryParseAllAddresses returns every candidate instead.
                var addrLoc = await TryParseAddress(args["address"]!);
                result = addrLoc.ToJSResult();
                break;

            case "tryParseAllAddresses":
                var addrLocs = await TryParseAllAddresses(args["address"]!);
                result = addrLocs.ToJSResult();
                break;

            case "tryGetAddress":
                // Without coordinates, loc is the current location. If that is null, TryGetAddress
                // asks for the current location once more.
                var loc = await CreateLocation(args["longitude"], args["latitude"]);
                var address = await TryGetAddress(loc);
                result = address.ToJSResult();
                break;

            case "calculateDistance":
                // Each endpoint falls back to the current location on its own. Omitting only the
                // start coordinates therefore measures from the device to the end point.
                var start = await CreateLocation(args["startLongitude"], args["startLatitude"]);
                var end = await CreateLocation(args["endLongitude"], args["endLatitude"]);
                result = LocationService.CalculateDistance(start, end).ToJSResult();
                break;

            case "openMap":
                var mapLocation = await CreateLocation(args["longitude"], args["latitude"]);
                // Open and navigate return no result, and mapLocation/destination may be null if no current
                // location could be found.
                mapLocation.OpenInMap();
                break;

            case "navigateTo":
                var destination = await CreateLocation(args["longitude"], args["latitude"]);
                destination.NavigateTo();
                break;

            default:
                throw new MissingMemberException($"LocationAPI does not contain member: {nextCall}");
        }
        return result!;
    }

    public async Task<LocationData> GetLastKnownLocation()
    {
        return await LocationService.GetLastKnownLocation();
    }

    public async Task<LocationData?> GetCurrentLocation()
    {
        return await LocationService.GetCurrentLocation();
    }

    public async Task<LocationData?> TryParseAddress(string potentialAddress)
    {
        return await LocationService.TryParseAddress(potentialAddress);
    }

    public async Task<IEnumerable<LocationData>> TryParseAllAddresses(string potentialAddress)
    {
        return await LocationService.TryParseAllAddresses(potentialAddress);
    }

    /// <summary>
    /// A null location is replaced by the current location. The null-forgiving call that follows
    /// then relies on one having been found.
    /// </summary>
    public async Task<Placemark?> TryGetAddress(LocationData? location = null)
    {
        if(location == null)
        {
            location = await GetCurrentLocation();
        }

        return await location!.TryGetAddress();
    }

    public double CalculateDistance(LocationData start, LocationData end)
    {
        return LocationService.CalculateDistance(start, end);
    }

    /// <summary>
    /// These public helpers take numbers directly, unlike the string path that HandleRequest uses.
    /// </summary>
    public void OpenMap(double longitude, double latitude)
    {
        var location = new LocationData(longitude, latitude);
        location.OpenInMap();
    }

    public void NavigateTo(double longitude, double latitude)
    {
        var location = new LocationData(longitude, latitude);
        location.NavigateTo();
    }

    /// <summary>
    /// Both strings must be non-empty to be used; if only one is supplied, both are ignored and the
    /// current location is used. Parsing is culture-invariant (a dot before the decimals).
    /// </summary>
    private async Task<LocationData?> CreateLocation(string? longitude = null, string? latitude = null)
    {
        if(!String.IsNullOrEmpty(longitude) && !String.IsNullOrEmpty(latitude))
        {
            // NumberStyles.Float has no thousands separator, so "4,89" fails to parse and throws
            // InvalidCoordinates, while "4.89" is accepted.
            if(!double.TryParse(longitude, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lng) || !double.TryParse(latitude, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lat))
                throw new JSException(ErrorType.InvalidCoordinates);

            return new LocationData(lng, lat);
        }

        // This can be null when no current location is available; callers pass that null on.
        return await GetCurrentLocation();
    }
}
