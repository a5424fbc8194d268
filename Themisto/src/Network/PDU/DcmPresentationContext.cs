/*
 * Models one presentation context as proposed in an association request: an ID, one abstract
 * syntax and the list of transfer syntaxes offered for it. Bytes writes it as an item of type 0x20
 * whose body holds the ID, three reserved bytes, a 0x30 sub-item for the abstract syntax and a
 * 0x40 sub-item for each transfer syntax. The stream constructor reads that body back and rejects
 * unknown UIDs or sub-item types with DcmAssociationException. The string-based constructors
 * instead accept unknown abstract syntaxes and drop unknown transfer syntaxes.
 */
using Themisto.IO;
using System.Collections.Generic;
using System.Text;
using Themisto.Data;

namespace Themisto.Network.PDU
{
    public class DcmPresentationContext : IPresentationContext
    {
        /// <summary>
        /// Sub-item type bytes inside a context; DcmAcceptedPresentationContext also uses
        /// TRANSFER_SYNTAX_ID.
        /// </summary>
        internal static readonly byte ABSTRACT_SYNTAX_ID = 0x30;
        internal static readonly byte TRANSFER_SYNTAX_ID = 0x40;

        public byte ID { get; set; }
        public DcmUID AbstractSyntax { get; set; }
        /// <summary>
        /// Returns the live list, so callers can add transfer syntaxes to it directly after
        /// construction.
        /// </summary>
        public List<DcmTransferSyntax> TransferSyntaxs
        {
            get { return this.transferSyntaxs; }
        }
        public byte[] Bytes
        {
            get
            {
                DcmStream stream = new DcmStream(PduItem.PDU_ENDIAN);
                // PDU Type「0x20」を出力
                stream.Add(DcmPresentationContexts.PRESENTATION_RQ_ID);
                // ReservedByte「0x00」を出力
                stream.Add((byte)0x00);
                byte[] valueBytes = null;
                {
                    // Valueを編集
                    DcmStream values = Themisto.Network.Common.GetStream();
                    // ・AbstractSyntax-UID
                    values.Add(PduFragmentItem.GetItemBytes(PduItem.PDU_ENDIAN, DcmPresentationContext.ABSTRACT_SYNTAX_ID, this.AbstractSyntax.Bytes));
                    // ・TransferSyntax-UID
                    foreach (DcmTransferSyntax syntax in this.TransferSyntaxs)
                    {
                        values.Add(PduFragmentItem.GetItemBytes(PduItem.PDU_ENDIAN, DcmPresentationContext.TRANSFER_SYNTAX_ID, syntax.UidValue));
                    }
                    valueBytes = values.Bytes;
                }
                // PDU Length「999999H」を出力
                stream.Add((ushort)(1 + valueBytes.Length + 3));
                // 表示コンテキストIDを出力
                stream.Add(this.ID);
                // ReservedByte「000000」を出力
                Themisto.Network.Common.SetReservedByte(stream, 3);
                // Valueを出力
                stream.Add(valueBytes);

                return stream.Bytes;
            }
        }

        private List<DcmTransferSyntax> transferSyntaxs = new List<DcmTransferSyntax>();

        /// <summary>
        /// input must hold only this item's body and must be seekable, because sub-items are read
        /// until Position reaches Length; each sub-item must be of type 0x30 or 0x40.
        /// </summary>
        public DcmPresentationContext(System.IO.Stream input)
        {
            // 表示コンテキストID
            this.ID = (byte)input.ReadByte();
            // ReservedByte「3」分は読み飛ばし
            Themisto.Network.Common.SkipBytes(input, 3);
            // 表示コンテキストの間、ループを回して各要素をパースする
            while (input.Position != input.Length)
            {
                // フラグメントアイテムを取得
                PduFragmentItem item = new PduFragmentItem(PduItem.PDU_ENDIAN, input);

                if (item.Id == DcmPresentationContext.ABSTRACT_SYNTAX_ID) // Abstract Syntax
                {
                    // The throw for a null result is inside the try, so both it and any exception
                    // from DcmUID.GetInstance leave through the catch as the same
                    // UnsupportedAbstractSyntax error.
                    try
                    {
                        //abstract syntax はテキスト表示して調べる
                        AbstractSyntax = DcmUID.GetInstance(item.StringValue);

                        if (AbstractSyntax == null)
                        {
                            throw new Themisto.Common.DcmAssociationException(Themisto.Common.ErrorCode.UnsupportedAbstractSyntax
                                , AAbort.eSource.Service_Provider, AAbort.eReason.Invalid_PDU_Parameter_Value, "Unsupported Abstract Syntax UID:" + item.StringValue); 
                        }
                    }
                    catch (System.Exception)
                    {
                        throw new Themisto.Common.DcmAssociationException(Themisto.Common.ErrorCode.UnsupportedAbstractSyntax
                            , AAbort.eSource.Service_Provider, AAbort.eReason.Invalid_PDU_Parameter_Value, "Unsupported Abstract Syntax UID:" + item.StringValue);
                    }
                }
                else if (item.Id == DcmPresentationContext.TRANSFER_SYNTAX_ID) // Transfer Syntax
                {
                    DcmTransferSyntax ts = DcmTransferSyntax.GetInstance(item.StringValue);

                    if (ts == null)
                    {
                        throw new Themisto.Common.DcmAssociationException(Themisto.Common.ErrorCode.UnsupportedTransferSyntax
                        , AAbort.eSource.Service_Provider, AAbort.eReason.Invalid_PDU_Parameter_Value, "Unsupported Transfer Syntax UID:" + item.StringValue);
                    }

                    // Transfer syntaxes are kept in the order received, while a second 0x30
                    // sub-item replaces the abstract syntax read earlier.
                    this.transferSyntaxs.Add(ts);
                }
                else // 所属さない
                {
                    throw new Themisto.Common.DcmAssociationException(Themisto.Common.ErrorCode.InvalidPresentationContextId
                        , AAbort.eSource.Service_Provider, AAbort.eReason.Invalid_PDU_Parameter_Value, "Invalid Presentation Context ID:" + item.Id);
                }
            }
        }

        /// <summary>
        /// Every constructor except the stream one leaves ID at 0, and DcmPresentationContexts keys
        /// contexts by ID, so ID must be set before adding or contexts with ID 0 replace each
        /// other.
        /// </summary>
        public DcmPresentationContext(DcmUID abstractSyntax)
        {
            this.AbstractSyntax = abstractSyntax;
        }

        public DcmPresentationContext(string strAbstractSyntax)
        {
            this.AbstractSyntax = DcmUID.GetInstance(strAbstractSyntax);
            if (this.AbstractSyntax == null)
            {
                // An abstract syntax UID that DcmUID does not know is wrapped in a new DcmUID with
                // an empty description, so AbstractSyntax is not left null.
                this.AbstractSyntax = new DcmUID(strAbstractSyntax, "", DcmUID.UIDType.AbstractSyntax, true);
            }
        }

        /// <summary>
        /// The given sequence is copied into this context's own list, so later changes to the
        /// sequence are not seen.
        /// </summary>
        public DcmPresentationContext(DcmUID abstractSyntax, IEnumerable<DcmTransferSyntax> transferSyntax)
        {
            this.AbstractSyntax = abstractSyntax;
            foreach (DcmTransferSyntax s in transferSyntax)
            {
                this.TransferSyntaxs.Add(s);
            }
        }

        public DcmPresentationContext(string strAbstractSyntax, IEnumerable<string> strTransferSyntaxs)
        {
            DcmUID syntax = DcmUID.GetInstance(strAbstractSyntax);
            if (syntax == null)
            {
                syntax = new DcmUID(strAbstractSyntax, "", DcmUID.UIDType.AbstractSyntax, true);
            }
            this.AbstractSyntax = syntax;

            foreach (string strTransferSyntax in strTransferSyntaxs)
            {
                DcmTransferSyntax ts = DcmTransferSyntax.GetInstance(strTransferSyntax);
                // Unknown transfer syntax strings are skipped silently, so the list can end up
                // shorter than the input, or empty.
                if (ts != null)
                    this.transferSyntaxs.Add(ts);
            }
        }

        public string Dump()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("\t\tPresentation Context:  {0}", this.ID));
            sb.AppendLine("\t\t\tAbstract Syntax:");
            sb.AppendLine(string.Format("\t\t\t\t= {0} [{1}]", this.AbstractSyntax.Description, this.AbstractSyntax.UID));
            // The header line shows how many transfer syntaxes there are, and one line follows for
            // each.
            sb.AppendLine(string.Format("\t\t\tTransfer Syntax:  {0}", this.TransferSyntaxs.Count));
            foreach (DcmTransferSyntax ts in this.TransferSyntaxs)
            {
                sb.AppendLine(string.Format("\t\t\t\t= {0} [{1}]", ts.Description, ts.Uid));
            }

            return sb.ToString();
        }
    }
}
