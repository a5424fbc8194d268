/*
 * Reports an invalid or mismatched value representation, keeping the VRs involved in Src and Dst.
 * When VRs are given, the error code is fixed to ErrorCode.InvalidVrType. The descriptive text is
 * wrapped in a new inner System.Exception instead of being passed to the base as the exception's
 * own message.
 */
using System;

namespace Themisto.Common
{
    public class DcmVRException : DcmException
    {
        public readonly Data.VR     Src;
        public readonly Data.VR     Dst;

        public DcmVRException(ErrorCode error)
            : base(error)
        {
        }

        public DcmVRException(ErrorCode error, string message)
            : base(error, message)
        {

        }

        public DcmVRException(ErrorCode error, string message, System.Exception inner)
            : base(error, message)
        {
            innnerException = inner;
        }

        public DcmVRException(Themisto.Data.VR src, Themisto.Data.VR dst)
            : base(ErrorCode.InvalidVrType)
        {
            Src             = src;
            Dst             = dst;

            // The formatted text goes into innnerException, so the outer exception's message is
            // only what the base derives from the code.
            string message  = string.Format("VR is InCorrect src:{0}, dst:{1}", src.ToString(), dst.ToString());
            innnerException = new System.Exception(message);
        }


        /// <summary>
        /// Only Src is set; Dst stays at its default VR value.
        /// </summary>
        public DcmVRException(Themisto.Data.VR vr)
            : base(ErrorCode.InvalidVrType)
        {
            Src             = vr;

            string message  = string.Format("VR is InCorrect:{0}", vr.ToString());
            innnerException = new System.Exception(message);
        }

    }
}
