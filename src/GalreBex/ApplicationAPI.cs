/*
 * Routes text instructions and tile actions to a fixed set of sub-APIs, each created once in the
 * static constructor and shared through static readonly fields. A request string is parsed by
 * ParseUrlInstruction into a "method" entry plus query arguments. The method is split on dots into
 * a queue whose first segment picks the sub-API here, and the rest of the queue is handed on for
 * that sub-API to consume. Tiles marked as app instructions either run their decoded script
 * through JavascriptService or feed their linked URL into the same request path.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Web;

using GalreBex.WebJSAPI;

namespace GalreBex
{
    public static class ApplicationAPI
    {
        /// <summary>
        /// Sub-API instances that HandleRequest dispatches to by the first segment of the method
        /// path; all nine are assigned in the static constructor below.
        /// </summary>
        public static readonly UtilityAPI Utility;
        public static readonly InterfaceAPI Interface;
        public static readonly AccountAPI Account;
        public static readonly CommsAPI Communication;
        public static readonly LoggingAPI Logging;
        public static readonly DeviceAPI Device;
        public static readonly NavigationAPI Navigation;
        public static readonly StorageAPI Storage;
        public static readonly AnalyticsAPI Analytics;

        static ApplicationAPI()
        {
            Utility = new UtilityAPI();
            Interface = new InterfaceAPI();
            Account = new AccountAPI();
            Communication = new CommsAPI();
            Logging = new LoggingAPI();
            Device = new DeviceAPI();
            Navigation = new NavigationAPI();
            Storage = new StorageAPI();
            Analytics = new AnalyticsAPI();
        }

        /// <summary>
        /// Refreshes the navigation stack
        /// </summary>
        public static async Task Refresh()
        {
            await NavHelper.RefreshNavStack(true);
        }

        /// <summary>
        /// Get the error message description
        /// </summary>
        public static string GetErrorMessage(string code)
        {
            // Takes the first run of digits in the code, so "E0042" (the form GetErrorCode
            // produces) gives 42, which is cast to ErrorType and described; a code with no digits
            // yields an empty match, which int.Parse rejects with a FormatException.
            var codedecomposition = Regex.Match(code, @"\d+").Value;
            var error = (ErrorType)int.Parse(codedecomposition);
            return error.GetDescription();
        }

        public static async Task ExecuteAppInstruction(Tile? actionTile)
        {
            if (actionTile != null && actionTile.tileAction == "APPINSTRUCTION")
            {
                // An inline script takes precedence over the linked URL; the URL is only routed
                // when it starts with the prefix checked below, otherwise the tile is logged as
                // having no instruction.
                if (!string.IsNullOrEmpty(actionTile.onClickBase64))
                {
                    await JavascriptService.RunScript(actionTile.DecodedOnClickAction);
                }
                else if (actionTile.linkedUrl.StartsWith("mimetra-rch-khi"))
                {
                    await HandleRequest(actionTile.linkedUrl);
                }
                else
                {
                    Logger.Error($"ApplicationAPI.ExecuteAppInstruction(): No valid instruction found for tile {actionTile.ID}");
                }
            }
        }

        public static async Task ExecuteJavascript(string script)
        {
            await JavascriptService.RunScript(script);
        }

        public static void InstructionComplete(string uuid, string error)
        {
            JavascriptService.InstructionComplete(uuid, error);
        }

        public static async Task HandleRequest(string requestString)
        {
            if (!string.IsNullOrEmpty(requestString))
            {
                // A bare path such as "interface.showAlert?title=Hi" gets a placeholder scheme so
                // ParseUrlInstruction sees the scheme:method shape it requires; the method then
                // becomes the queue [interface, showAlert] and args holds title=Hi.
                if (!requestString.Contains(":"))
                {
                    requestString = "internal:" + requestString;
                }

                var parsedRequest = ParseUrlInstruction(requestString);
                await HandleRequest(new Queue<string>(parsedRequest["method"].Split('.')), parsedRequest);
            }
        }

        public static async Task<JSResult?> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI? caller = null)
        {
            JSResult? result = null;

            // Consumes only the top-level segment, leaving the rest queued for the chosen sub-API.
            // An empty queue leaves topLevel null, which falls to the default case and throws.
            invocationList.TryDequeue(out string topLevel);
            switch (topLevel)
            {
                case "interface":
                    result = await Interface.HandleRequest(invocationList, args, caller);
                    break;
                case "navigation":
                    result = await Navigation.HandleRequest(invocationList, args, caller);
                    break;
                case "navto":
                    // Rewrites a navto request as Navigation's navTo member: the name is appended
                    // behind any segments still queued, and the uuid argument is also stored under
                    // tileUUID.
                    invocationList.Enqueue("navTo");
                    args.Add("tileUUID", args["uuid"]);
                    result = await Navigation.HandleRequest(invocationList, args, caller);
                    break;
                case "utility":
                    result = await Utility.HandleRequest(invocationList, args, caller);
                    break;
                case "storage":
                    result = await Storage.HandleRequest(invocationList, args, caller);
                    break;
                case "account":
                    result = await Account.HandleRequest(invocationList, args, caller);
                    break;
                case "comms":
                    result = await Communication.HandleRequest(invocationList, args, caller);
                    break;
                case "log":
                    result = await Logging.HandleRequest(invocationList, args, caller);
                    break;
                case "device":
                    result = await Device.HandleRequest(invocationList, args, caller);
                    break;
                case "analytics":
                    result = await Analytics.HandleRequest(invocationList, args, caller);
                    break;
                // This case and signIn, signOut and instructionComplete act directly and leave
                // result null, so callers receive no JSResult.
                case "refresh":
                    await Refresh();
                    break;
                case "signIn":
                    await Navigation.NavToSignIn();
                    break;
                case "signOut":
                    await Account.SignOut();
                    break;
                case "getErrorMessage":
                    result = GetErrorMessage(args["code"]).ToJSResult();
                    break;
                case "instructionComplete":
                    InstructionComplete(args["uuid"], args["error"]);
                    break;
                default:
                    throw new MissingMemberException("MimetraAPI does not contain member: " + topLevel);
            }

            return result;
        }

        public static NameValueCollection? ParseUrlInstruction(string? url)
        {
            // Splitting on both ':' and '?' expects exactly scheme:method or scheme:method?query,
            // so "internal:log.write?level=2" gives three parts; a value containing ':' or a
            // second '?' yields more parts and the URL is rejected.
            var components = url?.Split(':', '?');

            if (components != null && (components.Length == 2 || components.Length == 3))
            {
                var ret = new NameValueCollection
                {
                    { "method", components[1] }
                };
                if (components.Length == 3)
                {
                    // Query pairs are URL-decoded by ParseQueryString and added next to "method";
                    // the scheme part is not kept.
                    ret.Add(HttpUtility.ParseQueryString(components[2]));
                }
                return ret;
            }
            throw new MalformedURIException("Error with url: " + url);
        }
    }
}
