// Stands in for Plugin.StoreReview: there is no store app here, so a request is only recorded (LastRequest).
namespace Plugin.StoreReview.Abstractions
{
    public interface IStoreReview
    {
        void OpenStoreListing(string appId);
        void OpenStoreReviewPage(string appId);
    }
}

namespace Plugin.StoreReview
{
    using Plugin.StoreReview.Abstractions;

    public static class CrossStoreReview
    {
        public static IStoreReview Current { get; } = new StoreReviewImplementation();
    }

    public class StoreReviewImplementation : IStoreReview
    {
        public (string Page, string AppId) LastRequest { get; private set; }

        public void OpenStoreListing(string appId) => LastRequest = ("listing", appId);

        public void OpenStoreReviewPage(string appId) => LastRequest = ("review", appId);
    }
}
