/*
 * Carries out the page script's navigation calls. HandleRequest takes the next member name off the
 * invocation queue and sends "navTo" to NavTo with the tileID and tileUUID arguments, or "signIn"
 * to NavToSignIn. Both paths end in NavHelper.NavTo, and a handled request always gives a null
 * JSResult.
 */
using System.Collections.Specialized;

namespace GalreBex.WebJSAPI
{
    /// <summary>
    /// Opens tile pages by tileID or tileUUID, and the sign-in page.
    /// </summary>
    public class NavigationAPI : IJSInvokeable
    {
        public void NavTo(string tileID, string tileUUID)
        {
            // A non-empty tileUUID wins and is passed on as a string. tileID is read only when no
            // UUID is given, so "42" becomes the long 42, while "4x2" throws InvalidIntegerFormat.
            if (!string.IsNullOrEmpty(tileUUID))
            {
                NavHelper.NavTo((object)tileUUID);
            }
            else if (string.IsNullOrEmpty(tileID))
            {
                throw new JSException(ErrorType.MissingArgs);
            }
            else if (long.TryParse(tileID, out var id))
            {
                NavHelper.NavTo((object)id);
            }
            else
            {
                throw new JSException(ErrorType.InvalidIntegerFormat);
            }
        }

        public async Task NavToSignIn()
        {
            var page = await WebLoginPage.Create();
            if (page != null)
            {
                NavHelper.NavTo(page);
            }
        }

        public async Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null)
        {
            invocationList.TryDequeue(out var next);
            switch (next)
            {
                case "navTo":
                    NavTo(args["tileID"], args["tileUUID"]);
                    break;
                case "signIn":
                    await NavToSignIn();
                    break;
                default:
                    throw new MissingMemberException("NavigationAPI does not contain member: " + next);
            }
            return null;
        }
    }
}
