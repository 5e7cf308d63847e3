// Stands in for Plugin.InAppBilling (the members the app calls). The store answers unpaid: nothing is bought, listed or offered
// unless a test fills Purchases/Products itself. InAppBillingSecurity decodes nothing and verifies nothing.
namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        Subscription
    }

    public enum PurchaseState
    {
        Unknown,
        Purchased
    }

    public enum PurchaseError
    {
        RestoreFailed,
        InvalidProduct,
        BillingUnavailable,
        AppStoreUnavailable,
        ServiceUnavailable,
        PaymentNotAllowed,
        PaymentInvalid,
        UserCancelled
    }

    public class InAppBillingPurchaseException(PurchaseError error, string message = null) : Exception(message ?? error.ToString())
    {
        public PurchaseError PurchaseError { get; } = error;
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string TransactionIdentifier { get; set; }
        public PurchaseState State { get; set; }
        public string OriginalJson { get; set; }
        public string Signature { get; set; }
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public string LocalizedPrice { get; set; }
    }

    public interface IInAppBillingVerifyPurchase
    {
        Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null);
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();
        Task<bool> DisconnectAsync();
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null);
        Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
    }

    public static class CrossInAppBilling
    {
        public static IInAppBilling Current { get; } = new InAppBillingImplementation();
    }

    public class InAppBillingImplementation : IInAppBilling
    {
        // Filled only by tests: what the store account owns and what the store offers.
        public List<InAppBillingPurchase> Purchases { get; } = new();
        public List<InAppBillingProduct> Products { get; } = new();

        /// <summary>
        /// Always succeeds, so the app never sees billing as unavailable here, as it can with the
        /// plugin.
        /// </summary>
        public Task<bool> ConnectAsync() => Task.FromResult(true);

        public Task<bool> DisconnectAsync() => Task.FromResult(true);

        // Nothing is bought here: null (the app's "purchase failed") unless a test put this product among the purchases.
        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null) =>
            Task.FromResult(Purchases.FirstOrDefault(p => p.ProductId == productId));

        /// <summary>
        /// Success here only means the id matches a purchase a test added; no store acknowledges
        /// anything.
        /// </summary>
        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier) =>
            Task.FromResult(transactionIdentifier.Select(id => (id, Purchases.Any(p => p.TransactionIdentifier == id))).ToList().AsEnumerable());

        /// <summary>
        /// itemType is ignored: every purchase a test added comes back, whatever its type.
        /// </summary>
        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
            Task.FromResult(Purchases.ToList().AsEnumerable());

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult(Products.Where(p => productIds.Contains(p.ProductId)).ToList().AsEnumerable());
    }

    public static class InAppBillingSecurity
    {
        public static string TransformString(string key, int i) => key;

        /// <summary>
        /// Always false, so every purchase the app checks with this fails verification, whereas the
        /// plugin checks the signature against the key.
        /// </summary>
        public static bool VerifyPurchase(string publicKey, string signedData, string signature) => false;
    }
}
