/*
 * Wraps a failed HTTP exchange in an exception that keeps the request, exposing its URL, posted
 * body and status code. The message is built from the response status and an optional caller text.
 * Every constructor that takes a request chains into the three-argument one, which builds the
 * message before storing the request.
 */
using System;
using System.Net;

namespace GalreBex
{
    public class CommunicationErrorException : Exception
    {
        public HttpRequest Request;

        private HttpStatusCode _ErrorCode;

        public string Json
        {
            get
            {
                return Request?.PostData;
            }
        }

        public string Url
        {
            get
            {
                return Request?.UriString;
            }
        }

        /// <summary>
        /// The response's status code wins over the stored field, so a value set here is returned
        /// only while the request has no response.
        /// </summary>
        public HttpStatusCode ErrorCode
        {
            get
            {
                if (Request?.Response != null)
                {
                    return (HttpStatusCode)(Request?.Response?.StatusCode);
                }
                else
                {
                    return _ErrorCode;
                }
            }
            set
            {
                _ErrorCode = value;
            }
        }

        /// <summary>
        /// Without a request the message is just the status name, e.g. "NotFound" for 404.
        /// </summary>
        public CommunicationErrorException(HttpStatusCode code) : base(code.ToString())
        {
            ErrorCode = code;
        }

        public CommunicationErrorException(HttpRequest req) : this(req, "")
        {
        }

        public CommunicationErrorException(HttpRequest req, string message) : this(req, message, null)
        {
        }

        public CommunicationErrorException(HttpRequest req, Exception inner) : this(req, null, inner)
        {
        }

        public CommunicationErrorException(HttpRequest req, string message, Exception inner) : base(BuildMessage(req, message), inner)
        {
            Request = req;
        }

        /// <summary>
        /// Both parts are optional, so a null request with an empty message gives an empty string;
        /// a 404 response plus "timeout" gives the status line, a newline, then "Message: timeout".
        /// </summary>
        static string BuildMessage(HttpRequest req, string message)
        {
            string requestMessage = "";

            if (req?.Response != null)
            {
				requestMessage = "Error " + ((int)req.Response.StatusCode) + ": " + req.Response.StatusCode + " while attempting to contact: " + req.UriString;
			}

            if (!string.IsNullOrEmpty(message))
            {
				if (!string.IsNullOrEmpty(requestMessage)) requestMessage += "\n";
                requestMessage += "Message: " + message;
			}

            return requestMessage;
		}

        /// <summary>
        /// Puts the request's own text first, separated by a blank line.
        /// </summary>
        public override string ToString()
        {
            return (Request?.ToString()) + "\n\n" + base.ToString();
        }
    }
}
