using System;

namespace Themisto.Common
{
    /// <summary>
    /// Exception of Themisto, with its error code
    /// </summary>
    public class DcmException : Exception
    {
        /// <summary>
        /// Inner exception (subclasses may set it after construction)
        /// </summary>
        protected Exception innnerException;

        private readonly string message;

        /// <summary>
        /// Error code
        /// </summary>
        public ErrorCode Error { get; private set; }

        /// <summary>
        /// Message; empty when the exception was made with none
        /// </summary>
        public override string Message
        {
            get { return message ?? string.Empty; }
        }

        /// <summary>
        /// Inner exception
        /// </summary>
        public new Exception InnerException
        {
            get { return innnerException; }
        }

        public DcmException(ErrorCode error)
        {
            Error = error;
        }

        public DcmException(ErrorCode error, string message)
            : base(message)
        {
            Error = error;
            this.message = message;
        }

        public DcmException(ErrorCode error, Exception inner)
            : base(null, inner)
        {
            Error = error;
            innnerException = inner;
        }

        public DcmException(ErrorCode error, string message, Exception inner)
            : base(message, inner)
        {
            Error = error;
            this.message = message;
            innnerException = inner;
        }

    }
}
