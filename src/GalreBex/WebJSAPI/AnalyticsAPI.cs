using System.Collections.Specialized;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GalreBex.WebJSAPI {
    public class AnalyticsAPI: IJSInvokeable {

        public void TrackEvent(string eventName, Dictionary<string,object> parameters = null) {
            AnalyticsService.TrackCustomEvent(eventName, parameters);
        }

        public void TrackToAppsFlyer(string eventName, Dictionary<string, object> parameters = null) {
            AnalyticsService.TrackCustomEvent(AnalyticsProvider.AppsFlyer, eventName, parameters);
        }
        public void TrackToFirebase(string eventName, Dictionary<string, object> parameters = null) {
            AnalyticsService.TrackCustomEvent(AnalyticsProvider.Firebase, eventName, parameters);
        }

        public Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            JSResult result = null;
            invocationList.TryDequeue(out var next);
            var eventName = args["eventName"];
            var parameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(args["packetObject"]);
            switch (next) {
                case "trackEvent":
                    TrackEvent(eventName, parameters);
                    break;
                case "trackToAppsFlyer":
                    TrackToAppsFlyer(eventName, parameters);
                    break;
                case "trackToFirebase":
                    TrackToFirebase(eventName, parameters);
                    break;
                default:
                    throw new MissingMemberException("AnalyticsAPI does not contain member: " + next);
            }
            return Task.FromResult(result);
        }
    }
}
