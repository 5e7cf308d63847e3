using System;

namespace GalreBex
{
    /// <summary>
    /// Carries an error code string as the message so callers can pass it back to GetErrorMessage.
    /// </summary>
    public class JSException : Exception
    {
        /// <summary>
        /// Exception to be thrown in the case of JavaScript errors
        /// </summary>
        private readonly string Error;

        /// <summary>
        /// JSException constructor
        /// </summary>
        public JSException()
        {
            // Default code used when no specific error is known.
            Error = "E0000";
        }

        /// <summary>
        /// Overloaded constructor with error message
        /// </summary>
        public JSException(string err)
        {
            Error = err;
        }

        /// <summary>
        /// Overloaded constructor with enum error
        /// </summary>
        public JSException(ErrorType err)
        {
            Error = err.GetErrorCode();
        }

        public override string Message => Error;
    }
}
