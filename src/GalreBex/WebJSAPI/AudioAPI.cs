/*
 * Loads audio for the web view and sets two global AudioService switches. A load request first
 * resolves a file path: from a model resource when a UUID is given, otherwise from a raw filePath
 * argument. It then returns the loaded IAudioFile as a result.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;
using GalreBex.Utilities;

namespace GalreBex.WebJSAPI {
    public class AudioAPI: IJSInvokeable {


        public Utilities.AudioService.IAudioFile CreateAudioFile(Resource audioResource) {
            return AudioService.LoadAudioFile(audioResource.FilePath);
        }

        public Utilities.AudioService.IAudioFile CreateAudioFile(string audioFilePath) {
            return AudioService.LoadAudioFile(audioFilePath);
        }

        /// <summary>
        /// resourceUUID wins whenever it is non-empty; filePath is read only when the UUID is
        /// absent or empty.
        /// </summary>
        string GetFilePath(NameValueCollection args) {
            if (!string.IsNullOrEmpty(args["resourceUUID"])) {
                var res = App.model.Resources.GetObjectByID(args["resourceUUID"], false);
                return res.FilePath;
            } 
            else {
                return args["filePath"];
            }
        }

        public Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            JSResult result = null;
            invocationList.TryDequeue(out var next);
            switch (next) {
                case "load":
                    var filePath = GetFilePath(args);
                    result = CreateAudioFile(filePath).ToJSResult();
                    break;
                case "setAudioPriority":
                     // Here and for setPlayInBackground, only the exact string "true" turns the
                     // switch on. Any other value, including "True" or a missing key, sets it to
                     // false.
                     AudioService.DuckOthers = args["value"] == "true";
                    break;
                case "setPlayInBackground":
                    AudioService.PlayInBackground = args["value"] == "true";
                    break;
                default: 
                    throw new MissingMemberException("AudioAPI does not contain member: " + next);
            } 
            return Task.FromResult(result);
        }
    }
}
