/*
 * Checks and records policy acceptance for the signed-in account, resolving the policy's tile
 * through App.model.GetTileByID. HandleRequest identifies the tile by a numeric tileID when it
 * parses as a long, and by tileUUID otherwise. check returns a bool result and accept returns
 * null.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace GalreBex.WebJSAPI {
    public class PolicyAPI: IJSInvokeable {

        /// <summary>
        /// The parameter is typed object so that either a boxed long or a UUID string reaches
        /// GetTileByID.
        /// </summary>
        public bool Check(object tileID) {
            var tile = App.model.GetTileByID(tileID);
            return Authentication.CurrentAccount.AcceptedPolicies.IsAccepted(tile);
        }

        public void Accept(object tileID) {
            var tile = App.model.GetTileByID(tileID);
            Authentication.CurrentAccount.AcceptedPolicies.AcceptPolicyTile(tile);
        }

        public Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            JSResult result = null;
            invocationList.TryDequeue(out var next);
            switch (next) {
                case "check":
                    // For example, tileID "7" checks tile 7, while a missing or non-numeric tileID
                    // falls back to the tileUUID value.
                    if (long.TryParse(args["tileID"], out var checkTileID))
                        result = Check(checkTileID).ToJSResult();
                    else
                        result = Check(args["tileUUID"]).ToJSResult();
                    break;
                case "accept":
                    if (long.TryParse(args["tileID"], out var acceptTileID)) {
                        Accept(acceptTileID);
                    } else {
                        Accept(args["tileUUID"]);
                    }
                    break;
                default:
                    throw new MissingMemberException("PolicyAPI does not contain member: " + next);
            }
            return Task.FromResult(result);
        }
    }
}
