/*
 * Exception type for the application; the two-argument constructor also keeps the inner exception
 * in a public field.
 */
using System;

namespace Sycorax.Common
{
    public class SycoraxException : Exception
    {
        public Exception innnerException;
        public SycoraxException(string message) : base(message) { }

        public SycoraxException(string message, Exception inner)
            : base(message, inner)
        {
            innnerException = inner;
        }
    }
}
