/*
 * Routes account calls from the web view. HandleRequest takes one name from the invocation queue.
 * It then either runs a sign-in, registration, token or sync operation through Authentication, or
 * hands the rest of the queue to one of five sub-APIs built in the constructor. Sign-in and
 * registration use the AuthMicro provider when AppSettings.USE_AUTH_MICRO is set, and the
 * provider-less Authentication overloads otherwise. Boolean outcomes are wrapped with ToJSResult,
 * while renew, sync and signOut leave the result null. Anything that reads CurrentAccount,
 * directly or through a sub-API, depends on an earlier successful sign-in.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace GalreBex.WebJSAPI {

    public class AccountAPI : IJSInvokeable {

        /// <summary>
        /// These readonly sub-APIs are created once per AccountAPI, so every nested request through
        /// this instance reaches the same handler objects.
        /// </summary>
        public readonly EntitlementAPI Entitlements;
        public readonly FavouriteAPI Favourites;
        public readonly PolicyAPI Policies;
        public readonly AnnotationAPI Annotations;
        public readonly AppStoreAPI AppStore;

        public AccountAPI() {
            Entitlements = new EntitlementAPI();
            Favourites = new FavouriteAPI();
            Policies = new PolicyAPI();
            Annotations = new AnnotationAPI();
            AppStore = new AppStoreAPI();
        }

        public async Task<bool> AttemptSignIn(string username, string password) {
            // The flag only chooses between the explicit AuthMicro overload and the default SignIn
            // overload; both yield the bool from Authentication.
            return  AppSettings.USE_AUTH_MICRO ? await AttemptAuthMicroSignIn(username, password) : await Authentication.SignIn(username, password);
        }

        public async Task<bool> AttemptBiometricSignIn() {
            // No credentials are passed; the outcome comes entirely from the shared biometric
            // authenticator.
            return await LordeBex.Shared.Utilities.Authentication.Biometric.BiometricAuthentication.Authenticate();
        }

        public Task RenewToken() {
            return Authentication.Renew();
        }

        public async Task<bool> AttemptAuthMicroSignIn(string username, string password) {
            return await Authentication.SignIn(AuthenticationProvider.AuthMicro, username, password);
        }

        public async Task<bool> AttemptFacebookSignIn() {
            return await Authentication.SignIn(AuthenticationProvider.Facebook);
        }

        public async Task<bool> AttemptOktaSignIn() {
            return await Authentication.SignIn(AuthenticationProvider.Okta);
        }

        public async Task<bool> AttemptGoogleSignIn() {
            await Task.CompletedTask;
            throw new NotImplementedException("AttemptGoogleSignIn functionality has not yet been implemented.");
        }

        public async Task<bool> AttemptAzureADSignIn() {
            return await Authentication.SignIn(AuthenticationProvider.AzureAD);
        }

        public async Task<bool> AttemptServiceAzureAdSignIn() {
            // Passes false for interactively, so this differs from
            // AttemptServiceAzureAdSignInInteractively only in that flag.
            return await Authentication.ServiceSignIn(AuthenticationProvider.AzureAD, false);
        }

        public async Task<bool> AttemptServiceAzureAdSignInInteractively() {
            return await Authentication.ServiceSignIn(AuthenticationProvider.AzureAD, interactively: true);
        }

        public async Task SignOut() {
            // Passes persistAccount as true; what is kept after sign-out is decided inside
            // Authentication.
            await Authentication.SignOut(persistAccount: true);
        }

        public async Task Sync() {
            await Authentication.Sync();
        }

        public string GetCustomData() {
            // The null-conditional turns a missing account into a null packet, so having no
            // account and having an empty CustomData both end in the same exception below.
            var account = Authentication.CurrentAccount;

            var packet = account?.CustomData;

            if (string.IsNullOrEmpty(packet))
                throw new Exception("ERROR: No user data available. User may not be logged in.");

            return packet;
        }

        public bool ResetPassword(string email) {
            throw new NotImplementedException("ResetPassword functionality has not yet been implemented.");
        }

        public bool ChangePassword(string currPass, string newPass) {
            throw new NotImplementedException("ChangePassword functionality has not yet been implemented.");
        }

        public async Task<bool> Register(string username, string password, string firstname = null, string customRegistrationPacket = null) {
            // Mirrors AttemptSignIn: the flag picks the AuthMicro registration path, otherwise the
            // provider-less RegisterSubscriber; firstname may be null.
            return AppSettings.USE_AUTH_MICRO ?
                    await AttemptAuthMicroRegisterSubscriber(username, password, firstname, customRegistrationPacket)
                  : await Authentication.RegisterSubscriber(username, password, firstname);
        }

        public async Task<bool> AttemptAuthMicroRegisterSubscriber(string username, string password, string firstname = null, string customRegistrationPacket = null) {
            return await Authentication.RegisterSubscriber(AuthenticationProvider.AuthMicro, username, password, firstname);
        }


        /// <summary>
        /// Consumes exactly one name and passes the same queue on for nested cases. For example,
        /// with "entitlement" then "check" queued, this method takes "entitlement" and
        /// EntitlementAPI takes "check".
        /// </summary>
        public async Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            JSResult result = null;
            // TryDequeue leaves next null on an empty queue instead of throwing; the null then
            // falls to the default branch.
            invocationList.TryDequeue(out var next);
            switch (next) {
                case "renew":
                    await RenewToken();
                    break;
                case "sync":
                    await Sync();
                    break;
                case "getCustomData":
                    result = GetCustomData().ToJSResult();
                    break;
                case "register":
                    // Arguments are read by key, and a missing key reads as null, which is passed
                    // through unchanged.
                    result = (await Register(args["username"], args["password"], args["firstname"], args["customRegistrationPacket"])).ToJSResult();
                    break;
                case "attemptSignIn":
                    result = (await AttemptSignIn(args["username"], args["password"])).ToJSResult();
                    break;
                case "attemptFacebookSignIn":
                    result = (await AttemptFacebookSignIn()).ToJSResult();
                    break;
                case "attemptOktaSignIn":
                    result = (await AttemptOktaSignIn()).ToJSResult();
                    break;
                case "attemptGoogleSignIn":
                    result = (await AttemptGoogleSignIn()).ToJSResult();
                    break;
                case "attemptAzureAdSignIn":
                    result = (await AttemptAzureADSignIn()).ToJSResult();
                    break;
                case "attemptServiceAzureAdSignIn":
                    result = (await AttemptServiceAzureAdSignIn()).ToJSResult();
                    break;
                case "attemptServiceAzureAdSignInInteractively":
                    result = (await AttemptServiceAzureAdSignInInteractively()).ToJSResult();
                    break;
                case "attemptBiometricSignIn":
                    result = (await AttemptBiometricSignIn()).ToJSResult();
                    break;
                case "signOut":
                    await SignOut();
                    break;
                case "resetPassword":
                    result = ResetPassword(args["email"]).ToJSResult();
                    break;
                case "changePassword":
                    result = ChangePassword(args["currPassword"], args["newPassword"]).ToJSResult();
                    break;
                case "entitlement":
                    // The remaining queue entries, the same args and the caller go to the sub-API,
                    // and its result is returned as is.
                    result = await Entitlements.HandleRequest(invocationList, args, caller);
                    break;
                case "favourite":
                    result = await Favourites.HandleRequest(invocationList, args, caller);
                    break;
                case "annotation":
                    result = await Annotations.HandleRequest(invocationList, args, caller);
                    break;
                case "policy":
                    result = await Policies.HandleRequest(invocationList, args, caller);
                    break;
                case "appStore":
                    result = await AppStore.HandleRequest(invocationList, args, caller);
                    break;
                default:
                    // Unknown names, including a null name from an empty queue, surface as a
                    // MissingMemberException rather than an error JSResult.
                    throw new MissingMemberException("AccountAPI does not contain member: " + next);
            }
            return result;
        }
    }
}
