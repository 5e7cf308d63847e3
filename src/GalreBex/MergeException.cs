/*
 * Holds the error text from a failed merge, along with the two XML snapshots involved, and formats
 * them as one report. The constructors build the error list from a message, an exception, or a
 * list of exceptions; nested MergeExceptions add their own error list rather than their Message.
 * The XML snapshots are not constructor arguments and are assigned through property setters
 * afterwards. ToString joins the errors, both snapshots and the base exception text into a single
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalreBex
{
    internal class MergeException : Exception
    {
        /// <summary>
        /// Raw error text and snapshots; only the property getters decorate them with headers and
        /// placeholder swaps.
        /// </summary>
        string _ErrorList;
        string _CurrentXML;
        string _NewXML;

        public string ErrorList
        {
            get
            {
                // A null or empty list falls back to a fixed text, so the errors section of
                // ToString is never blank.
                if (!string.IsNullOrEmpty(_ErrorList))
                {
                    return _ErrorList;
                }
                return "No Error Details...";
            }
        }

        public string CurrentXML
        {
            get
            {
                // A null snapshot prints as an empty section under its header. Placeholders are
                // replaced inside longer tokens too, so "padding:${P}" reads "padding:$PADDING".
                return "<---- CurrentXml ---->\n" + (_CurrentXML ?? "").Replace("{P}", "PADDING")
                                                                .Replace("{backgroundImagePath}", "BACKGROUNDIMAGEPATH") + "\n\n";
            }
            set
            {
                _CurrentXML = value;
            }
        }

        public string NewXML
        {
            get
            {
                // Same formatting as CurrentXML, applied to the incoming snapshot.
                return "<---- NewXml ---->\n" + (_NewXML ?? "").Replace("{P}", "PADDING")
                                                            .Replace("{backgroundImagePath}", "BACKGROUNDIMAGEPATH") + "\n\n";
            }
            set
            {
                _NewXML = value;
            }
        }

        public MergeException(string message)
        {
            _ErrorList = message;
        }

        public MergeException(Exception ex)
        {
            _ErrorList = ex.Message;
        }

        /// <summary>
        /// Only this constructor passes the inner exception to the base, so only then does
        /// base.ToString at the end of the report include the inner exception's details.
        /// </summary>
        public MergeException(string message, Exception ex) : base("", ex)
        {
            _ErrorList = message + "\n\t -> InnerError: " + ex.Message;
        }

        public MergeException(List<Exception> inners)
        {
            // Gives one line per inner exception. An empty list gives an empty string, which
            // ErrorList then reports as "No Error Details...".
            _ErrorList = string.Join("\n", inners.Select(e => e is MergeException m ? m.ErrorList : e.Message));
        }

        public override string ToString()
        {
            // Sections are separated by blank lines; base.ToString adds the exception type and
            // stack trace after the snapshots.
            return "<---- Merge Errors ---->\n" + ErrorList + "\n\n" + CurrentXML + "\n\n" + NewXML + "\n\n" + base.ToString();
        }
    }
}
