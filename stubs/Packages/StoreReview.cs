// Stands in for Plugin.StoreReview: on Android it opens the store app's page of the app (market://details), which the
// phone shows over the app.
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
    using Android.Content;
    using Plugin.StoreReview.Abstractions;

    public static class CrossStoreReview
    {
        public static IStoreReview Current { get; } = new StoreReviewImplementation();
    }

    public class StoreReviewImplementation : IStoreReview
    {
        public void OpenStoreListing(string appId) =>
            Android.App.Application.Context.StartActivity(new Intent("android.intent.action.VIEW").SetData(Android.Net.Uri.Parse("market://details?id=" + appId)));

        public void OpenStoreReviewPage(string appId) => OpenStoreListing(appId);
    }
}
