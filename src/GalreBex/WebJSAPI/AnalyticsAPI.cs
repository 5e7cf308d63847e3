/*
 * Forwards analytics events from the web view to AnalyticsService. trackEvent uses the
 * provider-less overload, while the other two name AppsFlyer or Firebase explicitly. HandleRequest
 * reads the event name and an optional JSON parameter packet before dispatching, and always
 * returns a null result.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GalreBex.WebJSAPI {
    public class AnalyticsAPI: IJSInvokeable {

        public Task TrackEvent(string eventName, Dictionary<string,object> parameters = null) {
            return AnalyticsService.TrackCustomEvent(eventName, parameters);
        }

        public Task TrackToAppsFlyer(string eventName, Dictionary<string, object> parameters = null) {
            return AnalyticsService.TrackCustomEvent(AnalyticsProvider.AppsFlyer, eventName, parameters);
        }
        public Task TrackToFirebase(string eventName, Dictionary<string, object> parameters = null) {
            return AnalyticsService.TrackCustomEvent(AnalyticsProvider.Firebase, eventName, parameters);
        }

        public async Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            JSResult result = null;
            invocationList.TryDequeue(out var next);
            var eventName = args["eventName"];
            // This is parsed for every member before the switch, so invalid JSON in packetObject
            // throws even when the member name is unknown. An absent packetObject yields null
            // parameters.
            var parameters = args["packetObject"] == null ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(args["packetObject"]);
            switch (next) {
                case "trackEvent":
                    await TrackEvent(eventName, parameters);
                    break;
                case "trackToAppsFlyer":
                    await TrackToAppsFlyer(eventName, parameters);
                    break;
                case "trackToFirebase":
                    await TrackToFirebase(eventName, parameters);
                    break;
                default:
                    throw new MissingMemberException("AnalyticsAPI does not contain member: " + next);
            }
            return result;
        }
    }
}
