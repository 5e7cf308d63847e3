namespace GalreBex.Utilities.AppStoreService
{
    /// <summary>
    /// The phone's app store: listing, review, restoring and verifying purchases (implemented by the platform project).
    /// </summary>
    public interface IAppStoreService
    {
        Task OpenListing(string appId);
        Task RequestReview();
        Task RestorePurchases();
        Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null);
        Task<bool> ValidateReceipt(string productId, string transactionId);
    }
}
