/*
 * Saves annotation data sent from the web view into the signed-in account: HandleRequest decodes
 * the payload and Save hands the JSON to the account's annotation store.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace GalreBex.WebJSAPI {
    public class AnnotationAPI: IJSInvokeable {

        public void Save(string jsonPacket) {
            Authentication.CurrentAccount.Annotations.SaveFromJS(jsonPacket);
        }

        public Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            invocationList.TryDequeue(out var next);
            switch (next) {
                case "save":
                    // jsonData arrives as Base64 of UTF-8 text, so it is decoded to a JSON string
                    // before Save; invalid Base64 throws a FormatException.
                    Save(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args["jsonData"])));
                    break;
                default:
                    throw new MissingMemberException("AnnotationAPI does not contain member: " + next);
            }
            return Task.FromResult<JSResult>(null);
        }

    }
}
