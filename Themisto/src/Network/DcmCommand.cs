/*
 * Holds a DIMSE command as a DcmDataset limited to the command group. It is built either from
 * typed values for sending or by parsing elements from a received stream. Typed properties read
 * and write single command elements by tag. The UInt16 and enum getters throw DcmException when
 * their element is absent, while the two UID getters return an empty string. Constructors for
 * outgoing commands set the class UID, command field, message ID, priority, data set type and, for
 * responses, the status, then a zero group length element. Bytes serialises the elements for
 * sending, and static helpers convert between eState and 16-bit status codes.
 */
using System;
using System.IO;
using System.Text;
using NLog;
using Themisto.Common;
using Themisto.Data;
using static Themisto.Data.VR;

namespace Themisto.Network
{
    public class DcmCommand
    {
        /// <summary>
        /// Values of the data set type element: DCM_NULL marks a command with no following data set
        /// and DCM_NOT_NULL one with a data set. The constructors choose between them from
        /// hasDataset.
        /// </summary>
        public static readonly UInt16 DCM_NULL = 0x0101; 
        public static readonly UInt16 DCM_NOT_NULL = 0x0202; 

        /// <summary>
        /// Backing store for every command element; the properties, the indexer, Bytes and WriteLog
        /// all go through it, and each constructor creates it.
        /// </summary>
        private DcmDataset Elements;

        /// <summary>
        /// Command field codes as written into the command field element; each response code is its
        /// request code with the high bit 0x8000 set, e.g. CFindRq 0x0020 and CFindRs 0x8020.
        /// </summary>
        public enum eCommandField : ushort
        {
            CStoreRq = 0x0001,
            CStoreRs = 0x8001,
            CGetRq = 0x0010,
            CGetRs = 0x8010,
            CFindRq = 0x0020,
            CFindRs = 0x8020,
            CMoveRq = 0x0021,
            CMoveRs = 0x8021,
            CEchoRq = 0x0030,
            CEchoRs = 0x8030,
            CCancelRq = 0x0FFF
        }
        /// <summary>
        /// Wire values for the priority element; the numbers do not follow the names' order (Medium
        /// is 0, High 1, Low 2), so cast them rather than compare them.
        /// </summary>
        public enum ePriority : ushort
        {
            Low = 0x0002,
            Medium = 0x0000,
            High = 0x0001
        }
        /// <summary>
        /// Coarse outcome classes; GetStatusValue and GetStatus translate between these and the
        /// 16-bit status element.
        /// </summary>
        public enum eState
        {
            Success = 0x00,
            Warning,
            Failure,
            Cancel,
            Pending,
            Other
        }

        /// <summary>
        /// Maps a state to one representative code, and each code maps back to the same state
        /// through GetStatus. For example, Failure gives 0xA000, whose hex form starts with 'A' and
        /// so returns Failure. Other falls to 0x0100, which matches no rule and returns Other.
        /// </summary>
        public static UInt16 GetStatusValue(eState state)
        {
            switch(state)
            {
                case eState.Success:
                    return 0x0000;
                case eState.Warning:
                    return 0x0001;
                case eState.Failure:
                    return 0xA000;
                case eState.Cancel:
                    return 0xFE00;
                case eState.Pending:
                    return 0xFF00;
                default:
                    return 0x0100;
            }
        }

        /// <summary>
        /// Exact codes are tested first, then the leading digit of the four-digit uppercase hex
        /// form decides: 'A' or 'C' means Failure and 'B' means Warning. For example, 0xC001
        /// formats as "C001" and gives Failure, 0xB007 gives Warning, and 0x0122 matches nothing
        /// and gives Other. Both 0xFF00 and 0xFF01 count as Pending.
        /// </summary>
        public static eState GetStatus(UInt16 state)
        {
            if (state == 0x0000)
                return eState.Success;
            if (state == 0x0001)
                return eState.Warning;
            if (state == 0xFE00)
                return eState.Cancel;
            if (state == 0xFF00 || state == 0xFF01)
                return eState.Pending;
            string code = state.ToString("X4");
            code = code.ToUpper();
            if (code[0] == 'A' || code[0] == 'C')
                return eState.Failure;
            if (code[0] == 'B')
                return eState.Warning;
            return eState.Other;
        }

        /// <summary>
        /// Reads the Status property, so it throws DcmException when the command has no status
        /// element.
        /// </summary>
        public static eState GetStatus(DcmCommand cmd)
        {
            return GetStatus(cmd.Status);
        }

        /// <summary>
        /// Status element of a response. The getter throws DcmException when it is missing, so only
        /// commands built with a status or received with one can be read. The setter encodes the
        /// value with this command's transfer syntax.
        /// </summary>
        public UInt16 Status
        {
            get{
                var element = Elements[DcmDictionary.CmdGroup, DcmDictionary.StatusElement];
                if (element == null)
                    throw new DcmException(ErrorCode.InvalidData, "Can Not Get DcmCommand Status");
                return element.GetUShort();
            }
            set{
                DataElement element = new DataElement(DcmDictionary.CmdGroup, DcmDictionary.StatusElement, this.TransferSyntax, value);
                this.Elements.Insert(element);
            }
        }
        /// <summary>
        /// Message ID of a request; it is stored under a different tag from ResMessageID, so the
        /// request constructor fills this one and the response constructor fills the other.
        /// </summary>
        public UInt16 ReqMessageID
        {
            get
            {
                var element = Elements[DcmDictionary.CmdGroup, DcmDictionary.MessageIDElement];
                if (element == null)
                    throw new DcmException(ErrorCode.InvalidData, "Can Not Get DcmCommand MessageID");
               return element.GetUShort();
            }
            set
            {
                DataElement element = new DataElement(DcmDictionary.CmdGroup, DcmDictionary.MessageIDElement, this.TransferSyntax, value);
                this.Elements.Insert(element);
            }
        }
        /// <summary>
        /// Message ID that a response answers; the getter throws when the element is absent, with
        /// the same message text as ReqMessageID.
        /// </summary>
        public UInt16 ResMessageID
        {
            get
            {
                var element = Elements[DcmDictionary.CmdGroup, DcmDictionary.MessageIDResElement];
                if (element == null)
                    throw new DcmException(ErrorCode.InvalidData, "Can Not Get DcmCommand MessageID");
                return element.GetUShort();
            }
            set
            {
                DataElement element = new DataElement(DcmDictionary.CmdGroup, DcmDictionary.MessageIDResElement, this.TransferSyntax, value);
                this.Elements.Insert(element);
            }
        }
        /// <summary>
        /// The getter casts the stored number to eCommandField without a range check, so an unknown
        /// code comes back as an unnamed enum value.
        /// </summary>
        public eCommandField CommandField
        {
            get
            {
                var element = Elements[DcmDictionary.CmdGroup, DcmDictionary.CommandFieldElement];
                if (element == null)
                    throw new DcmException(ErrorCode.InvalidData, "Can not find Commnad Field Element in DIMSE");
                return (eCommandField)element.GetUShort();
            }
            set
            {
                DataElement element = new DataElement(DcmDictionary.CmdGroup, DcmDictionary.CommandFieldElement, this.TransferSyntax, (UInt16)value);
                this.Elements.Insert(element);
            }
        }
        /// <summary>
        /// Returns an empty string instead of throwing when absent. The setter rejects any value
        /// that fails UI.CheckValue with single multiplicity, throwing DcmVRException before
        /// anything is stored.
        /// </summary>
        public string AffectedSOPInstanceUID
        {
            get
            {
                var instanceUID = Elements[DcmDictionary.CmdGroup, DcmDictionary.AffectedSOPInstanceUIDElement];
                if (instanceUID == null)
                    return string.Empty;
                return instanceUID.GetString();
            }
            set
            {
                if (!UI.CheckValue(value, VM.One))
                    throw new DcmVRException(ErrorCode.InvalidData, string.Format("Invalid Affected SOP Instance UID value:{0} ", value));
                DataElement element = new DataElement(DcmDictionary.CmdGroup, DcmDictionary.AffectedSOPInstanceUIDElement, this.TransferSyntax, value);
                this.Elements.Insert(element);
            }
        }
        /// <summary>
        /// Same contract as AffectedSOPInstanceUID; both outgoing-command constructors set it from
        /// affectedClass.UID.
        /// </summary>
        public string AffectedSOPClassUID
        {
            get
            {
                var sopClass = Elements[DcmDictionary.CmdGroup, DcmDictionary.AffectedSOPClassUIDElement];
                if (sopClass == null)
                    return string.Empty;
                return sopClass.GetString();
            }
            set
            {
                if (!UI.CheckValue(value, VM.One))
                    throw new DcmVRException(ErrorCode.InvalidData, string.Format("Invalid Affected SOP Class UID value:{0} ", value));
                DataElement element = new DataElement(DcmDictionary.CmdGroup, DcmDictionary.AffectedSOPClassUIDElement, this.TransferSyntax, value);
                this.Elements.Insert(element);
            }
        }
        /// <summary>
        /// Raw data set type number, DCM_NULL or DCM_NOT_NULL for commands built here; a parsed
        /// command keeps whatever value the stream held.
        /// </summary>
        public UInt16 DatasetType
        {
            get
            {
                var element = Elements[DcmDictionary.CmdGroup, DcmDictionary.DataTypeElement];
                if (element == null)
                    throw new DcmException(ErrorCode.InvalidData, "Can not find Data Set Tyep Field Element in DIMSE");
                return element.GetUShort();
            }
            set
            {
                DataElement element = new DataElement(DcmDictionary.CmdGroup, DcmDictionary.DataTypeElement, this.TransferSyntax, value);
                this.Elements.Insert(element);
            }
        }
        public ePriority Priority
        {
            get
            {
                var element = Elements[DcmDictionary.CmdGroup, DcmDictionary.PriorityElement];
                if (element == null)
                    throw new DcmException(ErrorCode.InvalidData, "Can not find Priority Element in DIMSE");
                return (ePriority)element.GetUShort();
            }
            set
            {
                DataElement element = new DataElement(DcmDictionary.CmdGroup, DcmDictionary.PriorityElement, this.TransferSyntax,(UInt16)value);
                this.Elements.Insert(element);
            }
        }
        /// <summary>
        /// Any value other than DCM_NULL counts as having a data set, so a received 0x0000 also
        /// yields true.
        /// </summary>
        public bool HasDataset
        {
            get
            {
                return Elements[DcmDictionary.CmdGroup, DcmDictionary.DataTypeElement].GetUShort() != DCM_NULL;
            }
        }

        /// <summary>
        /// True only for commands parsed from a stream; WriteLog uses it to label the output as
        /// received or sent.
        /// </summary>
        private bool _bRcvCommnad;

        /// <summary>Get commnad using dimse as bytes.</summary>
        public byte[] Bytes
        {
            // Every element is written with the syntax from
            // DcmTransferSyntax.GetDefaultTransferSyntax, whatever TransferSyntax the command
            // holds, in the order the dataset enumerates them. The group length element goes out
            // with the value it holds, which the constructors set to 0.
            get
            {
                byte[] buffer = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    var transferSyntax = DcmTransferSyntax.GetDefaultTransferSyntax();
                    foreach (DataElement element in Elements)
                    {
                        element.Write(stream, transferSyntax);
                    }
                    buffer = new byte[stream.Length];
                    Buffer.BlockCopy(stream.ToArray(), 0, buffer, 0, (int)stream.Length);
                }
                return buffer;
            }
        }

        /// <summary>
        /// Read-only lookup by tag: null when Elements is null, otherwise whatever Elements.Find
        /// returns for that group and element.
        /// </summary>
        public DataElement this[ushort group, ushort element]
        {
            get
            {
                if (Elements == null)
                    return null;
                return Elements.Find(group, element);
            }
        }

        /// <summary>
        /// Comes from the dataset, so every setter encodes new elements with the syntax the dataset
        /// was created with.
        /// </summary>
        public DcmTransferSyntax TransferSyntax { get { return Elements.TransferSyntax; } }
                                        
        /// <summary>
        /// Creates a new command using declared values.
        /// </summary>
        public static DcmCommand CreateReqCommnad(DcmTransferSyntax transferSyntax, UInt16 msgID, eCommandField cmdField, DcmUID affectedClass, ePriority priority, bool hasDataset)
        {
            // Forwards to the request constructor, so the result carries ReqMessageID and no
            // status element.
            return new DcmCommand(transferSyntax, msgID, cmdField, affectedClass, priority, hasDataset);
        }

        /// <summary>
        /// Creates a new command by parsing a received raw data stream.
        /// </summary>
        public static DcmCommand CreateReqCommnad(DcmTransferSyntax transferSyntax, Stream input)
        {
            // Forwards to the parsing constructor; the result keeps whatever command field the
            // stream holds, request or response.
            return new DcmCommand(transferSyntax, input);
        }

        /// <summary>
        /// Creates a command holding only a zero group length element; callers add the rest through
        /// Add or the setters, and _bRcvCommnad stays false, so it logs as sent.
        /// </summary>
        public DcmCommand(DcmTransferSyntax transferSyntax)
        {
            Elements = new DcmDataset(transferSyntax);
            SetGroupLengthElement(0x00000000);
        }

        /// <summary>
        /// Create a new command Dataset from an input stream.
        /// </summary>
        public DcmCommand(DcmTransferSyntax transferSyntax, Stream input)
        {
            _bRcvCommnad = true;
            // Elements are parsed with the syntax of the dataset created here,
            // DcmTransferSyntax.Default, because the loop passes TransferSyntax, which reads from
            // Elements.
            Elements = new DcmDataset(DcmTransferSyntax.Default);
            DcmDictionary dict = DcmDictionary.Instance();
            while(true)
            {
                // Reading stops when GetElement returns null, and construction ends with whatever
                // elements were read so far.
                DataElement element = DataElement.GetElement(input, dict, TransferSyntax);
                if (element == null)
                    return;
                // Any element outside the command group aborts construction with DcmException,
                // naming the offending tag in four-digit hex.
                if(element.Group != DcmDictionary.CmdGroup)
                {
                    throw new DcmException(ErrorCode.InvalidData, String.Format("Invalid rcv commanad value group:{0} element{1}", element.Group.ToString("X4"), element.Element.ToString("X4")));
                }
                Elements.AddNew(element);
            }
        }

        /// <summary>
        /// Create a new response command using the passed values.
        /// </summary>
        public DcmCommand(DcmTransferSyntax transferSyntax, ushort msgID, eCommandField cmdField, DcmUID affectedClass, ePriority priority, bool hasDataset, UInt16 status)
        {
            _bRcvCommnad = false;
            Elements = new DcmDataset(transferSyntax);
            // Setting the UID first means an invalid UID throws DcmVRException before any other
            // element is stored.
            AffectedSOPClassUID = affectedClass.UID;
            CommandField = cmdField;
            ResMessageID = msgID;
            Priority = priority;
            // hasDataset true stores 0x0202, false stores 0x0101.
            DatasetType = hasDataset ? DCM_NOT_NULL : DCM_NULL;
            Status = status;
            // Group length is added last with the value 0; nothing in this class recomputes it.
            SetGroupLengthElement(0x00000000);
        }

        /// <summary>
        /// Create a new request command using the passed values.
        /// </summary>
        public DcmCommand(DcmTransferSyntax transferSyntax, ushort msgID, eCommandField cmdField, DcmUID affectedClass, ePriority priority, bool hasDataset)
        {
            // Same sequence as the response constructor, except that it sets ReqMessageID and
            // stores no Status element.
            _bRcvCommnad = false;
            Elements = new DcmDataset(transferSyntax);
            AffectedSOPClassUID = affectedClass.UID;
            CommandField = cmdField;
            ReqMessageID = msgID;
            Priority = priority;
            DatasetType = hasDataset ? DCM_NOT_NULL : DCM_NULL;
            SetGroupLengthElement(0x00000000);
        }

        /// <summary>
        /// Stores the element through the same Insert call the property setters use.
        /// </summary>
        public void Add(DataElement element)
        {
            Elements.Insert(element);
        }

        /// <summary>
        /// Builds one multi-line message and logs it at Info level: a title line naming the
        /// direction and msg, then one tab-indented line per element from its ToString.
        /// </summary>
        public void WriteLog(string msg)
        {
            StringBuilder sb = new StringBuilder();
            string title = _bRcvCommnad ? "Receive DIMSE Command Parameter" : "Send DIMSE Command Parameter";
            sb.Append(string.Format("{0} ( {1} ) :", title, msg));
            sb.AppendLine();
            foreach (var item in Elements)
            {
                sb.AppendLine(string.Format("\t{0}", item.ToString()));
            }
            NetworkLogger.Logger.Info(sb.ToString());
        }

        // Group Length Element
        private void SetGroupLengthElement(uint len)
        {
            // Stored as a 32-bit value encoded with the command's transfer syntax.
            Elements.Insert(new DataElement(DcmDictionary.CmdGroup, DcmDictionary.GroupLengthElement, this.TransferSyntax, len));
        }
    }
}
