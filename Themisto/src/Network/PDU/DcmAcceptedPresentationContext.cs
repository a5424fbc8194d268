/*
 * Models one presentation context in an association reply: its ID, an acceptance or rejection
 * Reason, the abstract syntax, and the single transfer syntax chosen. Bytes writes it as an item
 * of type 0x21. The stream constructor parses the item body and must be given the proposed
 * contexts, because the reply carries no abstract syntax and it is looked up by ID. Dump formats
 * the result for logs.
 */
using Themisto.IO;
using System.Text;
using Themisto.Data;

namespace Themisto.Network.PDU
{
    public class DcmAcceptedPresentationContext : IPresentationContext
    {
        /// <summary>
        /// Each value is written and read as the single result byte; only Acceptance (0) makes the
        /// Acceptance property true.
        /// </summary>
        public enum eReason : int
        {
            Acceptance = 0x00,
            UserRejection = 0x01,
            NonReason = 0x02,
            AbstractSyntaxNotSupported = 0x03,
            TransferSyntaxNotSupported = 0x04
        }

        public byte[] Bytes
        {
            get
            {
                DcmStream stream = new DcmStream(PduItem.PDU_ENDIAN);
                // PDU Type「0x21」を出力
                stream.Add(DcmPresentationContexts.PRESENTATION_RS_ID);
                // ReservedByte「0x00」を出力
                stream.Add((byte)0x00);

                // The body is built in its own stream first so that its byte count is known and
                // can be written ahead of it as a ushort.
                DcmStream values = new DcmStream(PduItem.PDU_ENDIAN);
                // ・表示コンテキストID
                values.Add(this.ID);
                // ・Reserved
                values.Add((byte)0x00);
                // ・予約済みのデータ受け入れステータス
                values.Add((byte)this.Reason);
                // ・予約済み
                values.Add((byte)0x00);
                {
                    PduFragmentItem item;
                    // ・アクセプテッドの転送構文
                    if (TransferSyntax != null)
                    {
                        item = new PduFragmentItem(PduItem.PDU_ENDIAN, DcmPresentationContext.TRANSFER_SYNTAX_ID, TransferSyntax.Uid);
                        values.Add(item.Bytes);
                    }
                }

                byte[] valueBytes = values.Bytes;
                // PDU Length「999999H」を出力
                stream.Add((ushort)valueBytes.Length);
                // Valueを出力
                stream.Add(valueBytes);

                return stream.Bytes;
            }
        }

        public byte ID { get; private set; }
        public DcmAcceptedPresentationContext.eReason Reason { get; private set; }
        public DcmTransferSyntax TransferSyntax { get; private set; }
        public DcmUID AbstractSyntax { get; set; }

        public bool Acceptance
        {
            get
            {
                return this.Reason == DcmAcceptedPresentationContext.eReason.Acceptance;
            }
        }

        public DcmAcceptedPresentationContext(byte id, DcmAcceptedPresentationContext.eReason reason, DcmUID abstractSyntax, DcmTransferSyntax syntax)
        {
            this.ID = id;
            this.AbstractSyntax = abstractSyntax;
            this.Reason = reason;
            this.TransferSyntax = syntax;
        }

        public DcmAcceptedPresentationContext(System.IO.Stream input, DcmPresentationContexts contexts)
        {
            try
            {
                // PresentationContextID
                this.ID = (byte)input.ReadByte();
                // ReservedByte「1」分は読み飛ばし
                Themisto.Network.Common.SkipBytes(input, 1);
                // 受け入れステータス
                this.Reason = (eReason)input.ReadByte();
                //ReservedByte「1」分は読み飛ばし
                Themisto.Network.Common.SkipBytes(input, 1);
                // AbstractSyntaxは、先に送信したPresentationContextから取得
                DcmPresentationContext context = contexts[ID] as DcmPresentationContext;
                // If contexts has no entry for this ID, or the entry is not a
                // DcmPresentationContext, context is null and this line throws; the catch below
                // reports that like any other parse failure.
                this.AbstractSyntax = context.AbstractSyntax;
                // 転送構文をフラグメントアイテムから取得
                if (input.Position != input.Length)
                {
                    PduFragmentItem item = new PduFragmentItem(PduItem.PDU_ENDIAN, input);
                    this.TransferSyntax = DcmTransferSyntax.GetInstance(item.StringValue);
                }
            }
            catch (System.Exception ex)
            {
                // Every parse failure is reported with ApplicationContextNameNotSupported, source
                // Service_User and reason Reason_Not_Specified, and it carries only the original
                // message.
                throw new Themisto.Common.DcmAssociationException(
                    Themisto.Common.ErrorCode.ApplicationContextNameNotSupported,
                    AAbort.eSource.Service_User, AAbort.eReason.Reason_Not_Specified,
                    string.Format("DcmAcceptedPresentationContext Exception:{0}",ex.Message));
            }
        }

        public string Dump()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("\t\tAccepted Presentation Context:  {0} ( {1} )", this.ID, this.Reason.ToString()));
            if (this.AbstractSyntax != null)
            {
                sb.AppendLine("\t\t\tAbstract Syntax:");
                sb.AppendLine(string.Format("\t\t\t\t= {0} [{1}]", this.AbstractSyntax.Description, this.AbstractSyntax.UID));
            }

            // A transfer syntax is printed only for an accepted context; any other Reason prints a
            // fixed line instead.
            if (this.Reason == DcmAcceptedPresentationContext.eReason.Acceptance)
            {
                sb.AppendLine("\t\t\tTransfer Syntax:");
                sb.AppendLine(string.Format("\t\t\t\t= {0} [{1}]", this.TransferSyntax.Description, this.TransferSyntax.Uid));
            }
            else
            {
                sb.AppendLine("\t\t\tNo Acceptance TransferSyntax");
            }

            return sb.ToString();
        }
    }
}
