/*
 * Reference-counts the billing connection: Start connects only when no session is open, and a
 * session's first disposal decrements the count, disconnecting at zero. One static semaphore
 * serializes both, so a connect or disconnect never races a count change.
 */
using Plugin.InAppBilling;

namespace GalreBex.Utilities.AppStoreService
{
    /// <summary>
    /// Keeps the billing connection open while a session is open. Sessions may overlap or nest: the first one
    /// connects, the last one disposed disconnects.
    /// </summary>
    public sealed class AppStoreSession : IAsyncDisposable
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static int OpenSessions;
        /// <summary>
        /// Makes repeat disposal a no-op, so one session never decrements twice.
        /// </summary>
        private bool Closed;

        private AppStoreSession()
        {
        }

        public static async Task<IAsyncDisposable> Start()
        {
            await Gate.WaitAsync();
            try
            {
                // A failed connect throws before the count rises, leaving it at zero.
                if (OpenSessions == 0 && !await CrossInAppBilling.Current.ConnectAsync())
                    throw new InAppBillingPurchaseException(PurchaseError.BillingUnavailable);
                OpenSessions++;
                return new AppStoreSession();
            }
            finally
            {
                Gate.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Gate.WaitAsync();
            try
            {
                if (Closed)
                    return;
                Closed = true;
                if (--OpenSessions == 0)
                    await CrossInAppBilling.Current.DisconnectAsync();
            }
            finally
            {
                Gate.Release();
            }
        }
    }
}
