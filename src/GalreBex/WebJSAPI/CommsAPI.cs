/*
 * Gives the web view HTTP access and network status. GET, POST, PUT and PATCH each build an
 * HttpRequest and return the body text. ParseJavascriptResponse then converts that text between
 * JSON and XML when it does not match the type the caller expects. downloadFile stores the URL's
 * content as a model resource and returns its path. A CommunicationErrorException from any member
 * is turned into a JSResult, while other exceptions still propagate.
 */
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace GalreBex.WebJSAPI {
    public class CommsAPI: IJSInvokeable {

        /// <summary>
        /// Both properties are evaluated on every access through HttpRequest.Client and Device;
        /// nothing is cached in this class.
        /// </summary>
        public bool IsInternetConnected => HttpRequest.Client.IsInternetConnected();
        public Microsoft.Maui.Networking.ConnectionProfile ConnectionType => Device.NetworkState;
        
        public async Task<string> Get(string url, string accepts = null) {
            return await new HttpRequest {
                UriString = url,
                RequestType =  HttpRequestType.GET,
                Accepts = accepts
            }.SendAsync();
        }

        /// <summary>
        /// sendDataType defaults to application/json only when the argument is omitted.
        /// HandleRequest always passes its own value, which can be null.
        /// </summary>
        public async Task<string> Post(string url, string data, string sendDataType = "application/json", string accepts = null) {
            return await new HttpRequest {
                UriString = url,
                PostData = data,
                ContentType = sendDataType,
                RequestType = HttpRequestType.POST,
                Accepts = accepts
            }.SendAsync();
        }
        public async Task<string> Patch(string url, string data, string sendDataType = "application/json", string accepts = null) {
            return await new HttpRequest {
                UriString = url,
                PostData = data,
                ContentType = sendDataType,
                RequestType = HttpRequestType.PATCH,
                Accepts = accepts
            }.SendAsync();
        }
        public async Task<string> Put(string url, string data, string sendDataType = "application/json", string accepts = null) {
            return await new HttpRequest {
                UriString = url,
                PostData = data,
                ContentType = sendDataType,
                RequestType = HttpRequestType.PUT,
                Accepts = accepts
            }.SendAsync();
        }

        public async Task<Resource> DownloadFile(string url, string fileName, bool overwrite) {
            return await App.model.Resources.CreateResourceFromURL(fileName, url, overwrite);
        }

        /// <summary>
        /// Converts only when the expected type and the body disagree. With an expected type ending
        /// in json and the body &lt;a&gt;1&lt;/a&gt;, the XML is serialized to {"a":"1"}. With an
        /// expected type ending in xml and a body starting with "{", the JSON becomes an XML
        /// string. Bodies that already match, and a null or empty responseType, pass through
        /// unchanged.
        /// </summary>
        JSResult ParseJavascriptResponse(string response, string responseType) {
            //DataConvert any response content to match a [Json/Xml/PlainText] expectation from javscript side
            if (!string.IsNullOrEmpty(responseType)) {
                if (responseType.EndsWith("json", true) && !response.IsValidJson()) {
                    // Only a leading "<" is taken as XML. Any other body that is not valid JSON
                    // throws a FormatException, which HandleRequest does not catch because it
                    // handles only CommunicationErrorException.
                    if (response.StartsWith("<")) { //Assume response is xml
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(response);
                        response = JsonConvert.SerializeXmlNode(xmlDoc);
                    }
                    else {
                        throw new FormatException($"CommsAPI -> ParseJavascriptResponse(): Server response is not parseable to JSON.");
                    }
                }
                else if (responseType.EndsWith("xml", true) && !response.IsValidXml()) {
                    if (response.StartsWith("{")) { //Assume response is json
                        response = JsonConvert.DeserializeXNode(response).ToString();
                    }
                    else {
                        throw new FormatException($"CommsAPI -> ParseJavascriptResponse(): Server response is not parseable to XML.");
                    }
                }
            }
            //Embed any response text into a valid JSON string
            return response.ToJSResult();
        }

        public async Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null) {
            invocationList.TryDequeue(out var next);
            string accepts =null;
            // downloadFile takes no content-type arguments, so both reads are skipped for it. For
            // the other members, the JS value "undefined" becomes null, the same as an absent key.
            if (next !="downloadFile") {
                accepts = args["receiveDataType"] == "undefined" ? null : args["receiveDataType"];
            }
            string sendType = null;
            if (next != "downloadFile") {
                sendType = args["sendDataType"] == "undefined" ? null : args["sendDataType"];
            }

            try {
                switch (next) {
                    case "getConnectionType":
                        return ConnectionType.ToString().ToJSResult();
                    case "isInternetConnected":
                        return IsInternetConnected.ToJSResult();
                    case "get":
                        var resp = await Get(args["url"], accepts);
                        return ParseJavascriptResponse(resp, accepts);
                    case "post":
                        resp = await Post(args["url"], args["data"], sendType, accepts);
                        return ParseJavascriptResponse(resp, accepts);
                    case "put":
                        resp = await Put(args["url"], args["data"], sendType, accepts);
                        return ParseJavascriptResponse(resp , accepts);
                    case "patch":
                        resp = await Patch(args["url"], args["data"], sendType, accepts);
                        return ParseJavascriptResponse(resp, accepts);
                    case "downloadFile":
                        // overwrite is true only for the exact string "true".
                        var respResource = await DownloadFile(args["url"], args["fileName"], args["overwrite"] == "true");
                        return respResource.FilePath.ToJSResult();
                    default:
                        throw new MissingMemberException("CommsAPI does not contain member: " + next);
                }
            } catch(CommunicationErrorException cEx) {
                return cEx.ToJSResult();
            }
        }

    }
}
