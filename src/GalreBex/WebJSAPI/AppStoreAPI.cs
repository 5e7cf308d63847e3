/*
 * Exposes store operations to the web view by delegating each one to AppStoreService: purchase,
 * restore, review prompts, opening a store listing, and reading purchases or product details.
 * HandleRequest picks one by the next queued name. Results that carry data are wrapped with
 * ToJSResult, while restore, requestReview and openStoreListing return null.
 */
using System.Collections.Specialized;
using Plugin.InAppBilling;
using System.Threading.Tasks;

namespace GalreBex.WebJSAPI {
    public class AppStoreAPI: IJSInvokeable {

        public async Task<bool> Purchase(string sku) {
            return await AppStoreService.MakePurchase(sku);
        }

        public async Task Restore() {
            // Restores with syncAccount set to true; any account sync happens inside
            // AppStoreService.
            await AppStoreService.Restore(syncAccount: true);
        }

        public Task RequestReview(bool force) {
            return AppStoreService.RequestReview(force);
        }

        public Task OpenStoreListing(string appId = null) {
            // A null or empty appId falls back to AppSettings.AppID, so the JS side can omit it to
            // open this app's own listing.
            if (string.IsNullOrEmpty(appId))
                appId = AppSettings.AppID;
            return AppStoreService.OpenListing(appId);
        }

        public async Task<IEnumerable<InAppBillingPurchase>> GetPurchases() {
            return await AppStoreService.GetPurchases();
        }

        public async Task<Dictionary<string,InAppBillingProduct>> GetDetails(params string[] skus) {
            // An empty sku list is rejected with JSException MissingArgs before any store query is
            // made.
            if (skus.Any())
                return await AppStoreService.GetProductInfoAsync(skus);
            else
                throw new JSException(ErrorType.MissingArgs);
        }

        public async Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            JSResult result = null;
            invocationList.TryDequeue(out var next);
            switch (next) {
                case "purchase":
                    result = (await Purchase(args["sku"])).ToJSResult();
                    break;
                case "restore":
                    await Restore();
                    break;
                case "requestReview":
                    // bool.TryParse leaves force false when the value is missing or not a boolean
                    // word, so only an explicit true forces the review request.
                    _ = bool.TryParse(args["force"], out var force);
                    await RequestReview(force);
                    break;
                case "openStoreListing":
                    await OpenStoreListing(args["appId"]);
                    break;
                case "getPurchases":
                    var purchases =  await GetPurchases();
                    result = purchases.ToJSResult();
                    break;
                case "getProductDetails":
                    var skus = args.GetParamArray();
                    var productInfo = await GetDetails(skus.ToArray());
                    result = productInfo.ToJSResult();
                    break;
                default:
                    throw new MissingMemberException("AppStoreAPI does not contain member: " + next);
            }
            return result;
        }
    }
}
