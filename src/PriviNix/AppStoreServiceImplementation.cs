/*
 * Connects the app's store features on Android to the in-app billing and store review plugins.
 * RestorePurchases opens an app store session, fetches subscription purchases and runs each
 * through VerifyPurchase. VerifyPurchase parses the signed purchase JSON, checks its signature
 * through ValidateReceipt, and then grants or revokes the entitlement on the current account.
 * RequestReview shows an action sheet and either opens the store review page or pushes the next
 * allowed review request far into the future. OpenListing opens the store listing.
 */
using System;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Plugin.StoreReview;
using Plugin.StoreReview.Abstractions;
using PriviNix.Utilities;
using GalreBex;
using Device = GalreBex.Device;
using GalreBex.Utilities.AppStoreService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriviNix
{
    public class AppStoreServiceImplementation : IAppStoreService, IInAppBillingVerifyPurchase
    {

        private readonly IStoreReview ReviewService;

        public AppStoreServiceImplementation()
        {
            ReviewService = CrossStoreReview.Current;
        }

        public async Task RestorePurchases()
        {
            // The session is disposed asynchronously when the method ends, after every purchase
            // has been verified.
            await using var purchaseSession = await AppStoreSession.Start();
            // Only subscription purchases are fetched, and each one is verified in turn. The bool
            // that VerifyPurchase returns is not checked here.
            foreach (var purchase in await CrossInAppBilling.Current.GetPurchasesAsync(Plugin.InAppBilling.ItemType.Subscription))
                await VerifyPurchase(purchase.OriginalJson, purchase.Signature, purchase.ProductId, purchase.Id);
        }

        /// <summary>
        /// Returns true only when the purchase state is 0 and the signature check passes. Any other
        /// state returns false without touching entitlements. JObject.Parse throws on malformed
        /// JSON, and a missing purchaseState throws on the int cast.
        /// </summary>
        public Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null)
        {
            var data = JObject.Parse(signedData);
            string autoExpirationDate = null;

            string sku = (string)data["productId"];
            string orderId = (string)data["orderId"];
            // Only the presence of the autoRenewing field is checked, not its value.
            bool autoRenew = data["autoRenewing"] != null;
            int purchaseState = (int)data["purchaseState"];

            bool isValidated = false;
            if (purchaseState == 0) //Purchase State 0 = Purchased
            {
                // A failed signature check revokes any entitlement for this SKU that came from the
                // Google in-app purchase source.
                if (!(isValidated = ValidateReceipt(signedData, signature)))
                {
                    Authentication.CurrentAccount.Entitlements.RevokeEntitlement(sku, EntitlementSource.GoogleInAppPurchase);
                }
                else
                {
                    if (autoRenew)
                    {
                        //handle edge case where subscription was purchased, but no grace period has been recorded yet
                        var existingEntitlement = Authentication.CurrentAccount.Entitlements.GetEntitlementFromSku(sku);
                        // If there is no entitlement yet, or it has not synced, the grant carries
                        // an expiry two days past server time. Otherwise autoExpirationDate stays
                        // null and is passed on as null.
                        if (existingEntitlement == null || existingEntitlement.synced == false)
                        {
                            //provide grace period
                            autoExpirationDate = DateUtil.ToSqlDateString(DateUtil.ServerTimeNow.AddDays(2));
                        }
                    }

                    //grant access
                    Authentication.CurrentAccount.Entitlements.GrantEntitlement(sku, EntitlementSource.GoogleInAppPurchase, orderId, signedData, autoExpirationDate);
                }
            }

            // All the work is synchronous, so the result is wrapped in an already completed task.
            return Task.FromResult(isValidated);
        }

        /// <summary>
        /// Concatenates the three transformed pieces in index order 1, 2, 3, which is the same
        /// order DecodeGooglePlayKey uses. It then checks the receipt signature against the result
        /// with InAppBillingSecurity.VerifyPurchase.
        /// </summary>
        private bool ValidateReceipt(string receiptData, string signature)
        {
            string key = "";
            var s = InAppBillingSecurity.TransformString(key, 1);
            var x = InAppBillingSecurity.TransformString("", 2);
            var d = InAppBillingSecurity.TransformString("", 3);

            return InAppBillingSecurity.VerifyPurchase(s + x + d, receiptData, signature);
        }

        public Task OpenListing(string appId)
        {
            return Device.RunExternalTask(() => ReviewService.OpenStoreListing(appId), 5000);
        }

        private const string Rate = "Rate Us", Later = "Later", Never = "Never";
        private const int GraceDays = 2;

        /// <summary>
        /// Shows the prompt on the main thread over the currently displayed page. Choosing Later,
        /// or dismissing the sheet, matches no case and changes nothing.
        /// </summary>
        public async Task RequestReview()
        {
            var page = NavHelper.CurrentDisplayedPage();
            var result = await Device.GetResultFromMainThread(() => page.DisplayActionSheet($"Enjoying {AppSettings.AppName}?", null, null, new string[]
                 {
                     Rate,
                     Later,
                     Never
                 }));

            switch (result)
            {
                case Rate:
                    await Device.RunExternalTask(() =>
                    ReviewService.OpenStoreReviewPage(AppSettings.AppID)
                    , 5000);
                    break;

                case Never:
                    // Stores a date a thousand years ahead as the next time a review request is
                    // allowed.
                    var threshold = DateTime.UtcNow.AddYears(1000);
                    Parameters.SaveParameter(Parameter.NextReviewRequestAllowed, DateUtil.ToSqlDateString(threshold));
                    break;
            }
        }

        /// <summary>
        /// The IAppStoreService receipt check by product and transaction ID always throws here.
        /// Receipts are checked through VerifyPurchase instead.
        /// </summary>
        Task<bool> IAppStoreService.ValidateReceipt(string productId, string transactionId)
        {
            throw new NotSupportedException();
        }
    }
}
