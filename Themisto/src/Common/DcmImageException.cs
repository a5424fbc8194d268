/*
 * Reports imaging failures under a given ErrorCode, with an optional message and cause. Two
 * constructors keep the cause in different ways: one assigns the inherited innnerException field,
 * the other passes it to the base constructor along with the code and no message.
 */
using System;

namespace Themisto.Common
{
    public class DcmImageException : DcmException
    {
        public DcmImageException(ErrorCode error)
            : base(error)
        {
        }

        public DcmImageException(ErrorCode error, string message, Imaging.DcmImageInfo info)
            : base(error, message)
        {

        }

        public DcmImageException(ErrorCode error, string message)
            : base(error, message)
        {
        }

        public DcmImageException(ErrorCode error, string message, Exception inner) : base(error, message)
        {
            innnerException = inner;
        }

        /// <summary>
        /// With no message here, the text comes from whatever the base constructor does with the
        /// code and cause.
        /// </summary>
        public DcmImageException(ErrorCode error, Exception inner) : base(error, inner)
        {
        }
    }
}
