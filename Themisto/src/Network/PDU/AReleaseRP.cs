/*
 * Builds and logs the A-RELEASE-RP PDU, type 0x06, whose body is only four reserved bytes.
 */
using System.IO;
using Themisto.IO;

namespace Themisto.Network.PDU
{
    /// <summary>
    /// A-Release-RP
    /// </summary>
    public class AReleaseRP : IPDU
    {
        public byte ID
        {
            get { return TypeID; }
        }

        public static byte TypeID
        {
            get { return 0x06; }
        }

        public byte[] Bytes
        {
            get
            {
                DcmStream stream = Common.GetStream();
                stream.Add(TypeID);
                Common.SetReservedByte(stream, 1);
                // The length 4 counts only the four reserved bytes that follow, not the six header
                // bytes.
                stream.Add((uint)4);
                Common.SetReservedByte(stream, 4);
                return stream.Bytes;
            }
        }

        public AReleaseRP()
        {
        }

        /// <summary>
        /// Nothing is read, so the position of input is left unchanged.
        /// </summary>
        public AReleaseRP(Stream input)
        {
            // 4 reserved bytes
        }

        public void WriteLog(PduType type)
        {
            NetworkLogger.Logger.Info(string.Format("[{0}] A-ReleaseRP", type.ToString()));
        }
    }
}
