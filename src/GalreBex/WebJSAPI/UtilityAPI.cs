/*
 * Routes the page script's barcode calls by the next queued member name. "scanBarcode" awaits
 * BarcodeService.Scan with the positional arguments as a list of formats, "getBarcodeTypes"
 * returns the supported types, and any other name throws MissingMemberException.
 */
using System.Collections.Specialized;

namespace GalreBex.WebJSAPI
{
    /// <summary>
    /// Barcode scanning for page scripts: the formats are the positional arguments "0", "1", ...
    /// </summary>
    public class UtilityAPI : IJSInvokeable
    {
        public async Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null)
        {
            invocationList.TryDequeue(out var next);
            switch (next)
            {
                case "scanBarcode":
                    return (await BarcodeService.Scan(args.GetParamArray().ToList())).ToJSResult();
                case "getBarcodeTypes":
                    return BarcodeService.GetBarcodeTypes().ToJSResult();
                default:
                    throw new MissingMemberException("UtilityAPI does not contain member: " + next);
            }
        }
    }
}
