/*
 * Defines InvalidSecureNoException with the parameterless, message and
 * message-plus-inner-exception constructors, each passing straight to Exception.
 */
using System;

namespace Mailbox
{
    public class InvalidSecureNoException : Exception
    {
        public InvalidSecureNoException()
            : base()
        {}

        public InvalidSecureNoException(string message)
            : base(message)
        {}

        public InvalidSecureNoException(string message, Exception inner)
            : base(message, inner)
        {}
    }
}
