/*
 * Lets the web view grant, revoke, check and list entitlements by sku on the signed-in account.
 * Every call goes through Authentication.CurrentAccount, so an account must be signed in.
 * HandleRequest maps each queued name to one method and returns a result only for check and
 * getAll.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace GalreBex.WebJSAPI {
    public class EntitlementAPI: IJSInvokeable {

        public void Grant(string sku, EntitlementSource source = EntitlementSource.AppInstruction) {
            Authentication.CurrentAccount.Entitlements.GrantEntitlement(sku, source);
        }

        public void Revoke(string sku) {
            Authentication.CurrentAccount.Entitlements.RevokeEntitlement(sku);
        }

        public bool Check(string sku) {
            return Authentication.CurrentAccount.Entitlements.IsEntitled(sku);
        }

        public IEnumerable<Entitlement> GetAll() {
            return Authentication.CurrentAccount.Entitlements.GetAllObjects();
        }

        public Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            JSResult result = null;
            invocationList.TryDequeue(out var next);
            switch (next) {
                case "grant":
                    // Grants requested from JS are always recorded with source AppInstruction; the
                    // sku is passed as read and is null if absent.
                    Grant(args["sku"], EntitlementSource.AppInstruction);
                    break;
                case "revoke":
                    Revoke(args["sku"]);
                    break;
                case "check":
                    result = Check(args["sku"]).ToJSResult();
                    break;
                case "getAll":
                    result = GetAll().ToJSResult();
                    break;
                default:
                    throw new MissingMemberException("EntitlementAPI does not contain member: " + next);
            }
            return Task.FromResult(result);
        }
    }
}
