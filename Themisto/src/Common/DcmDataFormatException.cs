/*
 * Signals data that could not be read or written in the expected form, optionally recording the VR
 * and VM involved and the underlying exception. Constructors without an explicit ErrorCode use
 * ErrorCode.InvalidData. A cause is stored in the inherited innnerException field after the base
 * constructor runs, not handed to the base.
 */
using System;

namespace Themisto.Common
{
    public class DcmDataFormatException : DcmException
    {
        /// <summary>
        /// Vr and Vm are filled only by the constructor that takes them; the others leave them at
        /// their defaults.
        /// </summary>
        public readonly Data.VR             Vr;
        public readonly Data.VM             Vm;

        public DcmDataFormatException()
            : base(ErrorCode.InvalidData)
        {

        }

        public DcmDataFormatException(ErrorCode error, string message)
            : base(error, message)
        {

        }

        public DcmDataFormatException(ErrorCode error, string message, System.Exception inner)
            : base(error, message)
        {
            innnerException = inner;
        }


        public DcmDataFormatException(System.Exception inner)
            : base(ErrorCode.InvalidData)
        {
            innnerException = inner;
        }


        public DcmDataFormatException(Data.VR vr, Data.VM vm, System.Exception inner)
            : base(ErrorCode.InvalidData)
        {
            Vr              = vr;
            Vm              = vm;

            innnerException = inner;
        }
    }
}
