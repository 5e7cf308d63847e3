#nullable enable
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;
using System.Linq;
using GalreBex.Utilities.Authentication;

namespace GalreBex
{
/*
	METHOD CALL ORDER
	-----------------

	1) Authentication.Initialize()

		* Initialize() -> Renew()

	2) Authentication.SignOut()

		* SignOut() -> CurrentAuthenticator.SignOut() -> (save updated/blank Credentials to Mimetra)

	3) Authentication.Sign(In/Up)()

		* Sign(In/Up)() -> CurrentAuthenticator.Sign(In/Up)() -> (save Credentials to Mimetra)
		
	4) Authentication.Sync()

		* Sync() -> SendAccountUpdates() -> (save Credentials to Mimetra) -> Merge account data from Server
*/

	public static class Authentication
	{
		/// <summary>
		/// Set only after a provider sign-in, registration or Initialize succeeds; sign-out and
		/// renew dereference it and assume it is set.
		/// </summary>
		private static IAuthenticator? CurrentAuthenticator { get; set; }

		public static MimetraAccountData? CurrentAccount { get; private set; }

		public static bool Authenticated => Subscriber?.Authenticated ?? false;

		public static bool ServiceAuthenticated => Subscriber?.ServiceAuthenticated ?? false;

		/// <summary>
		/// The setter merges into the existing object instead of replacing it, so it requires
		/// _Subscriber to be non-null (Initialize must run first).
		/// </summary>
		public static Credentials? Subscriber
		{
			get => _Subscriber;
			private set
			{
				_Subscriber.MergeUpdate(value);
				CurrentAccount?.Refresh();	// Updates CurrentAccount with latest changes to Subscriber
			}
		}

		private static Credentials? _Subscriber;

		public static event EventHandler<EventArgs>? AuthStateChanged;

		

		public static async Task Initialize()
		{   // Called when platform activated (UI ready).
			SplashLoader.UpdateText("Authenticating");

			/*
			Process for Initializing Authentication proceeds as follows:

				1) Create a fresh blank Credentials object
				2) Load last known Credentials from the Mimetra database
				3) Copy this most update set from Database to the new Credentials object. 
				4) Attempt a non-interactive Renew to ensure access token validity.
					 -> Afterwards, we should have fresh and authentic tokens, IF renew was successful.
					 -> Otherwise, tokens are expired and Renew should return an unauthenticated set.
				5) If successful, use the access token to initialize the current account
			*/

			// Create new Credentials object from last known from database
			_Subscriber = new();
			_Subscriber.LoadFromDB();

			// Create the account object for the credentials
			CurrentAccount = new() { Credentials = _Subscriber };
			CurrentAccount.Refresh();

			// Authenticated reflects the credentials just loaded from the database, before any
			// renew.
			if(Authenticated)
			{   // Try a non-interactive renew to ensure access is valid
				try
				{
					CurrentAuthenticator = GetAuthenticator(Subscriber!.AuthenticationType);
					await Renew();

					SplashLoader.UpdateText("Retrieving Account");
					try { await AppStoreService.Restore(false); } catch(System.Exception ex) { Logger.Error(ex, "Authentication.Initialize(): Store restore failed."); }   // Just initialized, so no sync required
					await Sync();
				}
				catch(System.Exception ex)
				{
					Logger.Error(ex, "Authentication.Initialize(): Unknown error fell through to initialize.");
				}
			}
		}

		public static async Task Reset()
		{   // Used by Unit Test Service
			await SignOut();    // Will clear mimetra database and auth data
			
			// Initialization is now in FAILED state, signin is required for any further API calls other than register/renew.			
			_Subscriber = null;
			CurrentAccount = null;
		}

		public static Task<bool> SignIn(AuthenticationProvider provider)
		{
			return SignIn(provider, null, null);
		}

		public static Task<bool> SignIn(string? username, string? password)
		{
			return SignIn(AuthenticationProvider.Mimetra, username, password);
		}

		/// <summary>
		/// A sign-in with the same username while authenticated returns true without contacting the
		/// provider; a different username signs out first.
		/// </summary>
		public static async Task<bool> SignIn(AuthenticationProvider provider, string? username, string? password)
		{
			if(Authenticated)
			{
				if(Subscriber != null && Subscriber.Username == username) return true;	// Ignore sign-in request from user already signed in

				await SignOut();	// Otherwise, if changing users, trigger SignOut event to wire things up
			}

			// Create an authenticator of this type
			IAuthenticator authenticator = GetAuthenticator(provider);

			// Create new credential object for input
			Credentials _credentials = new() { AuthenticationType = provider, Username = username, Password = password };

			try
			{   // Ask the provider if these are valid credentials
				Subscriber = await authenticator.SignIn( _credentials, false/*interactive*/);
				CurrentAuthenticator = authenticator;

				await OnAuthenticationSuccess();
				await AnalyticsService.TrackEvent(EventCategory.Login);
			}
			catch(System.Exception outerEx)
			{
				// Only the failed authenticator is disposed; CurrentAuthenticator keeps the
				// previous one.
				authenticator.Dispose();
				await HandleCommunicationException(outerEx, $"Authentication.SignIn({provider.ToString()}, {username}, ******)");
			}

			// Assumes Subscriber is non-null; calling before Initialize or after Reset throws
			// NullReferenceException.
			return Subscriber!.Authenticated;
		}

		public static async Task<bool> ServiceSignIn(AuthenticationProvider provider, bool interactively = false)
		{
			// Create an authenticator of this type
			IAuthenticator authenticator = GetAuthenticator(provider);

			// Create new credential object for input
			Credentials _credentials = new() { AuthenticationType = provider };

			try
			{   // Ask the provider if these are valid credentials
				Subscriber = await authenticator.SignIn(_credentials, interactively);
				CurrentAuthenticator = authenticator;

				await OnAuthenticationSuccess();
			}
			catch(System.Exception outerEx)
			{
				authenticator.Dispose();
				await HandleCommunicationException(outerEx, $"Authentication.SignIn({provider.ToString()})");
			}

			return Subscriber!.ServiceAuthenticated;
		}

		public static Task<bool> RegisterSubscriber(AuthenticationProvider provider)
		{
			return RegisterSubscriber(provider, null, null, null);
		}

		public static Task<bool> RegisterSubscriber(string username, string password, string? firstname)
		{
			return RegisterSubscriber(AuthenticationProvider.Mimetra, username, password, firstname);
		}

		public static async Task<bool> RegisterSubscriber(AuthenticationProvider provider, string? username, string? password, string? firstname)
		{
			if(Authenticated)
			{   // Trigger SignOut event to wire things up
				await SignOut();
			}

			// Create an authenticator of this type
			IAuthenticator _authenticator = GetAuthenticator(provider);
			
			// Create new credential object for input
			Credentials _credentials = new() { AuthenticationType = provider, Username = username, Password = password, Firstname = firstname };
			
			// Attempt to register the account
			try
			{   // Ask the provider if these are valid credentials
				Subscriber = await _authenticator.Register(_credentials);
				CurrentAuthenticator = _authenticator;

				await OnAuthenticationSuccess();
				await AnalyticsService.TrackEvent(EventCategory.Registered);
			}
			catch(System.Exception ex)
			{
				await HandleCommunicationException(ex, $"Authentication.RegisterSubscriber({provider.ToString()}, {username}, ******)");
			}

			return Subscriber!.Authenticated;
		}

		/// <summary>
		/// On Unauthorized, renews and retries once; a second Unauthorized goes to
		/// HandleCommunicationException.
		/// </summary>
		public static async Task Sync()
		{
			if(Authenticated)
			{
				try
				{   // Don't pass exception here, would cause a never ending loop on Unauthorized
					try
					{
						await DoSync();
					}
					catch(CommunicationErrorException ex)
					{
						if(ex.ErrorCode == HttpStatusCode.Unauthorized)
						{   // Invalid token
							await Renew();
							await DoSync();  // Retry sync once
						}
						else throw ex;
					}
				}
				catch(System.Exception ex)
				{
					await HandleCommunicationException(ex, $"Authentication.Sync()");
				}
			}
		}

		/// <summary>
		/// Server XML is merged into CurrentAccount and then AuthStateChanged is raised, so
		/// listeners see merged entitlements.
		/// </summary>
		private static async Task DoSync()
		{
			if(Authenticated)
			{
				string serverCreds = await SendAccountUpdates();

				// Merge in the returned changes received from the server
				CurrentAccount!.MergeUpdate(XMLUtil.DeserializeObject<MimetraAccountData>(serverCreds));

				// Notify the CurrentAccount has been updated from the server
				AuthStateChanged?.Invoke(null, new());
			}
		}
		
		/// <summary>
		/// Copies the current credentials into the account before serializing, so the server
		/// receives the latest tokens.
		/// </summary>
		private static async Task<string> SendAccountUpdates()
		{
			CurrentAccount!.Credentials = Subscriber!;
			string xml = XMLUtil.SerializeObject(CurrentAccount);

			return await new HttpRequest() { UriString = Path.Combine(AppSettings.ENTITLEMENT_BASE_URL, "ws/v2/accountSync"), PostData = xml }.SendAsync();
		}

		public static async Task SignOut(bool persistAccount = true)
		{
			try
			{
				await DoSignOut(persistAccount);
			}
			catch(System.Exception ex)
			{
				await HandleCommunicationException(ex, "Authentication.SignOut()");
			}
		}

		/// <summary>
		/// Runs its cleanup in a finally block, so local credentials are cleared and listeners
		/// notified even when the server update or provider sign-out fails.
		/// </summary>
		private static async Task DoSignOut(bool persistAccount = true)
		{
			try
			{
				// Non-short-circuit &, so persistAccount is evaluated even when not authenticated;
				// the result is the same as &&.
				if(Authenticated & persistAccount)
				{   // Send account updates to server
					// IMPORTANT: Do not use Sync() here, it may create a never ending loop
					try
					{
						await SendAccountUpdates();
					}
					catch(CommunicationErrorException ex)
					{
						if(ex.ErrorCode == HttpStatusCode.Unauthorized)
						{
							await DoRenew();
							await SendAccountUpdates();
						}
						else throw;
					}
				}
				
				// Signout current subscriber using the current authenticator
				await CurrentAuthenticator!.SignOut(Subscriber!);
			}
			catch(System.Exception innerEx)
			{
				Logger.Error(innerEx, "Authentication.Failed(): Failed during signout.");
			}
			finally
			{
				// Clear the current subscriber
				var logoutTask = AnalyticsService.TrackEvent(EventCategory.Logout);
				Subscriber!.Clear();
				CurrentAccount!.Refresh();

				AuthStateChanged?.Invoke(null, new());
				await logoutTask;

				if(App.model != null)
					await NavHelper.NavigateHome();
			}
		}

		public static async Task Renew()
		{
			try
			{
				await DoRenew();
			}
			catch(System.Exception ex)
			{
				await HandleCommunicationException(ex, "Authentication.Renew()");
			}
		}

		/// <summary>
		/// Listeners are notified before the merge, so handlers of this AuthStateChanged still see
		/// the old credentials.
		/// </summary>
		public static async Task DoRenew()
		{
			if(Authenticated)
			{
				var updatedSubscriber = await CurrentAuthenticator!.Renew(Subscriber!);

				if(updatedSubscriber.Authenticated || updatedSubscriber.ServiceAuthenticated)
				{   // Will recursively get called after calling sign-out
					AuthStateChanged?.Invoke(null, new());
					Subscriber!.MergeUpdate(updatedSubscriber);
				}
			}
		}

		private static async Task OnAuthenticationSuccess()
		{   // App is recently authenticated, retrieve purchases & entitlements from store
			try { await AppStoreService.Restore(false); } catch(System.Exception ex) { Logger.Error(ex, "Authentication.OnAuthenticationSuccess(): Store restore failed."); }   // Sync will follow restore, No Sign-Out
			await Sync();   // Get entitlements

			AuthStateChanged?.Invoke(null, new());
		}

		/// <summary>
		/// Timeouts, not-found and no-connection errors are rethrown to the UI; Unauthorized clears
		/// local state without a server update, then rethrows; everything else is logged and
		/// swallowed.
		/// </summary>
		private static async Task HandleCommunicationException(System.Exception ex, string errorLocation)
		{
			if(ex is CommunicationErrorException cex)
			{   // Normally not Unauthorized, that would call sign-out and not recursively renew.
				switch(cex.ErrorCode)
				{
					case HttpStatusCode.RequestTimeout:
					case HttpStatusCode.NotFound:
					case HttpStatusCode.NoInternetConnection:
						// Caught by app for interactive interface.
						throw cex;  // Rethrow to caller

					case HttpStatusCode.Unauthorized:
						// Authorization revoked by server or outdated app type
						await DoSignOut(false);	// No persist on server, no longer authorized
						throw cex;  // Rethrow to caller (UI will update)

					default:
						Logger.Error(ex, $"{errorLocation}: Communication error during token renewal.");
						break;
				}
			}
			else if(ex is MergeException mex)
			{   // Note that sign-out calls renew before proceeding, without catching. Renew calls this.
				Logger.Error(mex, $"{errorLocation}: Merge error merging new subscriber credentials.");
				await SignOut();    // Prolly won't succeed either
			}
			else 
			{   // Note that sign-out calls renew before proceeding, without catching. Renew calls this.
				Logger.Error(ex, $"{errorLocation}: Merge error merging new subscriber credentials.");
			}
		}

		/// <summary>
		/// Unknown providers, including Mimetra, fall back to MimetraAuthenticator.
		/// </summary>
		private static IAuthenticator GetAuthenticator(AuthenticationProvider provider)
		{
			switch(provider)
			{
				case AuthenticationProvider.Facebook: 
					return new FacebookAuthenticator();
				
				case AuthenticationProvider.Okta: 
					return new OktaAuthenticator();

				case AuthenticationProvider.AuthMicro: 
					return new GalreBex.Utilities.Authentication.AuthenticationProviders.AuthMicroAuthenticator();

				case AuthenticationProvider.AzureAD: 
					return new AzureAdAuthenticator();
			}

			return new MimetraAuthenticator();
		}
	}
}
