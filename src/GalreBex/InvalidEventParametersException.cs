/*
 * An Exception subclass that adds no members of its own and offers three constructors: empty,
 * message only, or message with an inner exception.
 */
using System;

namespace GalreBex {   

    public class InvalidEventParametersException : Exception {
        public InvalidEventParametersException() { }
        public InvalidEventParametersException(string message) : base(message) { }
        public InvalidEventParametersException(string message, Exception inner) : base(message, inner) { }
    }
}
