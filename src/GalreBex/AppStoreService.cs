using Plugin.InAppBilling;
using GalreBex.Utilities.AppStoreService;

namespace GalreBex
{
	/// <summary>
	/// Static facade over the platform store service and the in-app billing plugin; every failure
	/// it surfaces is rethrown as a JSException carrying an error code.
	/// </summary>
	public static class AppStoreService
	{
		private const string payload = "<developer-payload>";

		private static IInAppBilling Billing;

		private static IAppStoreService StoreService;

		static AppStoreService()
		{
			StoreService = Microsoft.Maui.Controls.DependencyService.Get<IAppStoreService>();
			Billing = CrossInAppBilling.Current;
		}

		public static void Init()
		{}

		public static Task OpenListing(string appId) =>
			StoreService.OpenListing(appId);

		/// <summary>
		/// Unless forced, a review prompt is allowed only once the saved next-allowed time has
		/// passed; each prompt pushes that time three days past now.
		/// </summary>
		public static Task RequestReview(bool force)
		{
			if(force || ReviewAllowed)
			{
				DateTime nextAllowed = DateTime.UtcNow.AddDays(3);

				Parameters.SaveParameter(Parameter.NextReviewRequestAllowed, DateUtil.ToSqlDateString(nextAllowed));

				return StoreService.RequestReview();
			}
			else
			{
				throw new JSException(ErrorType.ReviewRevoked);
			}
		}

		/// <summary>
		/// A missing saved value counts as allowed, so the first prompt is never blocked.
		/// </summary>
		private static bool ReviewAllowed =>
			Parameters.GetParameter(Parameter.NextReviewRequestAllowed) is not string nextAllowedStr ||
			(DateTime.UtcNow > DateUtil.ToDateTime(nextAllowedStr, "yyyy-MM-dd HH:mm:ss"));

		public static async Task Restore(bool syncAccount = true)
		{
			try
			{
				await StoreService.RestorePurchases();

				// If called from Authentication init, using Authentication.Sync would cause recursion.
				if(syncAccount) await Authentication.Sync();
			}
			catch(System.Exception ex)
			{
				ThrowJSException(ex);
			}
		}

		/// <summary>
		/// Restores first so an existing entitlement skips the purchase dialog, then syncs and
		/// requires the entitlement after the sync, or throws E0016.
		/// </summary>
		public static async Task<bool> MakePurchase(string productID)
		{
			try
			{
				// Reset in the finally block, so it is cleared on success and on every error path.
				App.SuppressSleepResume = true; // Prevent resume from interrupting purchase
				await Restore();
				if(!Authentication.CurrentAccount.Entitlements.IsEntitled(productID))
				{
					// Make the purchase request. Use Mimetra UUID as the account ID.
					// This will prefill the account ID on the OS purchase dialog.
					await using(await AppStoreSession.Start())
					{
						PurchaseEventInfo.SendInitiated(productID); 
						InAppBillingPurchase purchase = await Billing.PurchaseAsync(productID, ItemType.Subscription, Authentication.Subscriber.Uuid);
						
						//Check if purchase was successfull
						if(purchase == null)
						{
							throw new JSException(ErrorType.PurchaseFailed);    // Probably user canceled
						}
						else
						{   //Purchased successfully.
							// IMPORTANT (Android): Google makes us acknowledge the purchase or it's refunded in 3 days.
							// Verifying purchase only queues an acknowledgement, then Restore forces acknowledgement and takes care of pending.
							// FinalizePurchaseAsync won't throw an error if purchase is pending, just won't finalize it, keeping it in current pending state.
							// A purchase that fails verification is not acknowledged, so the store refunds it.
							if(await StoreService.VerifyPurchase(purchase.OriginalJson, purchase.Signature, purchase.ProductId, purchase.Id) && purchase.State == PurchaseState.Purchased) await Billing.FinalizePurchaseAsync(purchase.TransactionIdentifier);
							PurchaseEventInfo.SendCompleted(productID);
						}
					}
				}

				// Sync account with Mimetra so entitlements can be updated (valid for 7 days).
				await Authentication.Sync();

				// Throw an exception if Account is not entitled post-/accountSync
				if(!Authentication.CurrentAccount.Entitlements.IsEntitled(productID)) throw new JSException("E0016");

				return true;
			}
			catch(System.Exception ex)
			{
				// ThrowJSException always throws, so the return after the catch block is never
				// reached.
				ThrowJSException(ex);
			}
			finally
			{
				App.SuppressSleepResume = false;
			}

			return true;
		}

		public static async Task<IEnumerable<InAppBillingPurchase>> GetPurchases()
		{
			try
			{
				await using(await AppStoreSession.Start())
					return await Billing.GetPurchasesAsync(ItemType.Subscription);
			}
			catch(System.Exception ex)
			{
				ThrowJSException(ex);
			}

			// Only reached if ThrowJSException returns, which it never does.
			return new InAppBillingPurchase[] { };
		}

		public static async Task<Dictionary<string, InAppBillingProduct>> GetProductInfoAsync(params string[] productIds)
		{
			try
			{
				await using(await AppStoreSession.Start())
				{
					var products = await Billing.GetProductInfoAsync(ItemType.Subscription, productIds);
					// ToDictionary throws on a duplicate ProductId; that exception is then mapped
					// to E0000 and logged.
					return products.ToDictionary(p => p.ProductId);
				}
			}
			catch(System.Exception ex)
			{
				ThrowJSException(ex);
			}

			return new Dictionary<string, InAppBillingProduct>();
		}

		/// <summary>
		/// Maps any exception to a coded JSException and always throws. Billing errors not listed
		/// below, and non-communication errors, become E0000 and are the only ones logged.
		/// </summary>
		private static void ThrowJSException(System.Exception ex)
		{
			string errorCode = "E0000"; // Unknown error

			// If exception is already a JSException, throw as is
			if(ex is JSException) throw ex;

			// Evaluate in-app billing / purchase exceptions
			if(ex is InAppBillingPurchaseException ibpEx)
			{
				switch(ibpEx.PurchaseError)
				{
					case PurchaseError.RestoreFailed:
						errorCode = "E0022";
						break;

					case PurchaseError.InvalidProduct:
						errorCode = "E0021";
						break;

					case PurchaseError.BillingUnavailable:
					case PurchaseError.AppStoreUnavailable:
					case PurchaseError.ServiceUnavailable:
						errorCode = "E0014";
						break;

					case PurchaseError.PaymentNotAllowed:
					case PurchaseError.PaymentInvalid:
						errorCode = "E0020";
						break;

					case PurchaseError.UserCancelled:
						errorCode = "E0015";
						break;
				}
			}
			else
			{   // Outside of purchase, this is likely a server error
				if(ex is CommunicationErrorException cex)
				{
					if(cex.ErrorCode == HttpStatusCode.NoInternetConnection)
					{
						errorCode = "E0018";
					}
					else
					{
						errorCode = "E0014";
					}
				}
			}

			if(errorCode == "E0000")
			{   // Log unknown errors
				Logger.Error(ex, $"PurchaseService -> ThrowJSException(): An unhandled error occurred while making store communications...");
			}

			throw new JSException(errorCode);
		}
	}
}
