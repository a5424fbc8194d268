/*
 * Represents an A-ABORT PDU, type 0x07, which carries who aborted (Source) and why (Reason). It is
 * either built from values and serialized through Bytes, or parsed from a stream already
 * positioned past the type byte, the reserved byte and the length field. WriteLog writes both
 * fields at Info level.
 */
using System.Text;
using Themisto.Common;
using Themisto.IO;
using System.IO;

namespace Themisto.Network.PDU
{
    public class AAbort:IPDU
    {
        public enum eSource : byte
        {
            Service_User = 0,
            Reserved = 1,
            Service_Provider = 2,
        }

        public enum eReason : byte
        {
            Reason_Not_Specified = 0,
            Unrecognized_PDU = 1,
            Unexpected_PDU = 2,
            Reserved = 3,
            Unrecognized_PDU_Parameter = 4,
            unexpected_PDU_Parameter = 5,
            Invalid_PDU_Parameter_Value = 6,
        }

        public byte ID
        {
            get { return AAbort.TypeID; }
        }
        public static byte TypeID
        {
            get { return 0x07; }
        }

        public byte[] Bytes
        {
            get
            {
                // The length field holds 4 because it counts only what follows it: two reserved
                // bytes, Source and Reason.
                DcmStream stream = Common.GetStream();
                // PDU Type「07H」を出力
                stream.Add(AAbort.TypeID);
                // ReservedByte「00H」を出力
                Common.SetReservedByte(stream, 1);
                // PDU Length「0004H」を出力
                stream.Add((uint)4);
                // ReservedByte「00H」を出力
                Common.SetReservedByte(stream, 2);
                // 差出人(Source)を出力
                stream.Add((byte)this.Source);
                // Reasonを出力
                stream.Add((byte)this.Reason);

                return stream.Bytes;
            }
        }

        public eSource Source { get; private set; }
        public eReason Reason { get; private set; }

        public AAbort(eSource source ,eReason reason)
        {
            this.Source = source;
            this.Reason = reason;
        }
        
        public AAbort(System.IO.Stream input)
        {
            // Only the four body bytes are read: two reserved bytes are skipped, then one byte
            // each for Source and Reason is cast straight to the enums, so a value outside them is
            // kept as its number.
            try
            {
                // ReservedByte分読み飛ばし
                Common.SkipBytes(input, 2);
                // Sourceを取得
                this.Source = (eSource)(byte)input.ReadByte();
                // Reasonを取得
                this.Reason = (eReason)(byte)input.ReadByte();
            }
            catch (System.Exception ex)
            {
                // Any failure while reading is rethrown as a DcmException with
                // ErrorCode.InvalidData.
                throw new DcmException(ErrorCode.InvalidData, ex);
            }
        }

        public void WriteLog(PduType type)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(string.Format("[{0}] A-AssociateRJ Parameter:", type.ToString()));
            sb.AppendLine();
            sb.AppendLine(string.Format("\t Source :{0}", this.Source.ToString()));
            sb.AppendLine(string.Format("\t Reason :{0}", this.Reason.ToString()));

            //状態をログファイル書き出し(Info)
            NetworkLogger.Logger.Info(sb.ToString());
        }
    }
}
