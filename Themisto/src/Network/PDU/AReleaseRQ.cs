/*
 * Builds and logs the A-RELEASE-RQ PDU, type 0x05. It is a six-byte header followed by four
 * reserved bytes, ten bytes in all.
 */
using System.Text;
using Themisto.IO;

namespace Themisto.Network.PDU
{
    /// <summary>
    /// A-Release-RQ
    /// </summary>
    public class AReleaseRQ : IPDU
    {
        public byte ID
        {
            get { return TypeID; }
        }

        public static byte TypeID
        {
            get { return 0x05; }
        }

        public byte[] Bytes
        {
            get
            {
                DcmStream stream = Common.GetStream();
                stream.Add(TypeID);
                Common.SetReservedByte(stream, 1);
                // The length 4 covers only the reserved body, not the header.
                stream.Add((uint)4);
                Common.SetReservedByte(stream, 4);
                return stream.Bytes;
            }
        }

        public AReleaseRQ()
        {
        }

        public void WriteLog(PduType type)
        {
            NetworkLogger.Logger.Info(string.Format("[{0}] A-ReleaseRQ", type.ToString()));
        }
    }
}
