/*
 * Represents an association-reject PDU. It can be built from result, source and reason values or
 * read from a stream, and it can be serialized through Bytes or written to the network log. The
 * wire reason byte means different things depending on the source. The class therefore stores the
 * raw byte and translates between it and eReason with two paired lookup functions. Reason codes
 * that a source does not define read back as Reserved.
 */
using Themisto.Common;
using Themisto.IO;
using System;
using System.Text;

namespace Themisto.Network.PDU
{
	/// <summary>
	/// A-Associate-RJ
	/// </summary>
	public class AAssociateRJ : IPDU
	{
		#region Enum&Props
		/// <summary>
		/// Result
		/// </summary>
		public enum eResult : byte
		{
			Permanent = 0x01,
			Transient = 0x02,
		}

		/// <summary>
		///  Source
		/// </summary>
		public enum eSource : byte
		{
			Service_User = 0x01,
			Service_Provider_ACSE = 0x02,
			Service_Provider_Presentation = 0x03,
		}

		/// <summary>
		/// Reason
		/// </summary>
		public enum eReason
		{
			No_Reason_Given = 0x00,
			Application_Context_Name_Not_Supported = 0x01,
			Calling_AE_Title_Not_Recognized = 0x02,
			Called_AE_Title_Not_Recognized = 0x03,
			Protocol_Version_Not_Supported = 0x04,
			Temporary_Congestion = 0x05,
			Local_Limit_Exceeded = 0x06,
			Reserved = 0x07,
		}

		/// <summary>
		/// Reason byte
		/// </summary>
		private byte _reason;

		public byte ID
		{
			// Instance view of the static TypeID, 0x03.
			get { return TypeID; }
		}

		/// <summary>
		/// Gets type identifier for the PDU.
		/// </summary>
		public static byte TypeID
		{
			get { return 0x03; }
		}

		/// <summary>
		/// Gets byte array of the PDU. 
		/// </summary>
		public byte[] Bytes
		{
			get
			{
				// Writes 10 bytes: the type, one reserved byte, the 4-byte length value 4, then
				// one reserved byte plus the result, source and reason bytes, which are the four
				// bytes the length counts.
				DcmStream stream = Common.GetStream();

				stream.Add(TypeID);
				Common.SetReservedByte(stream, 1);
				stream.Add((uint)4);
				Common.SetReservedByte(stream, 1);

				stream.Add((byte)Result);
				stream.Add((byte)Source);
				// Re-encodes through Reason, so a stored byte that had no mapping for its source
				// reads as Reserved and is written as 0x01.
				stream.Add(GetReasonBayte(Source, Reason));

				return stream.Bytes;
			}
		}

		/// <summary>
		/// Gets or sets result.
		/// </summary>
		public eResult Result
		{ get; private set; }

		/// <summary>
		/// Gets or sets source.
		/// </summary>
		public eSource Source
		{ get; private set; }

		/// <summary>
		/// Gets or sets reason.
		/// </summary>
		public eReason Reason
		{
			// Decoded on every read from the stored byte and the current Source.
			get { return GetReason(Source, _reason); }
		}
		#endregion

		#region .ctor

		/// <summary>
		/// AAssociateRJ
		/// </summary>
		/// <param name="result"></param>
		/// <param name="source"></param>
		/// <param name="reason"></param>
		public AAssociateRJ(eResult result, eSource source, eReason reason)
		{
			Result = result;
			Source = source;
			// Stores the wire byte, not the enum value; for example, Service_User with
			// Called_AE_Title_Not_Recognized stores 0x07, although that enum member is 0x03.
			_reason = GetReasonBayte(source, reason);
		}

		/// <summary>
		/// AAssociateRJ
		/// </summary>
		/// <param name="input"></param>
		public AAssociateRJ(System.IO.Stream input)
		{
			try
			{
				// Expects the stream positioned just after the length field, and skips the
				// reserved byte that comes before result, source and reason.
				Common.SkipBytes(input, 1);

				Result = (eResult)(byte)(input.ReadByte());
				Source = (eSource)(byte)(input.ReadByte());
				_reason = (byte)(input.ReadByte());
			}
			catch (Exception ex)
			{
				// Any exception raised while reading is wrapped as an InvalidData DcmException.
				throw new DcmException(ErrorCode.InvalidData, ex);
			}
		}

		#endregion

		#region Log

		/// <summary>
		/// Write to log
		/// </summary>
		public void WriteLog(PduType type)
		{
			StringBuilder builder = new StringBuilder();

			builder.Append(string.Format("[{0}] A-AssociateRJ Parameter:", type.ToString()));
			builder.AppendLine();
			builder.AppendLine(string.Format("\t Result :{0}", Result.ToString()));
			builder.AppendLine(string.Format("\t Source :{0}", Source.ToString()));
			builder.AppendLine(string.Format("\t Reason :{0}", Reason.ToString()));

			NetworkLogger.Logger.Info(builder.ToString());
		}

		#endregion

		#region Static Mehtod

		/// <summary>
		/// Maps a wire reason byte for the given source to eReason; for example, source
		/// Service_Provider_Presentation with byte 0x02 gives Local_Limit_Exceeded. Unknown pairs
		/// give Reserved.
		/// </summary>
		private static eReason GetReason(eSource source, byte value)
		{
			eReason reason = eReason.Reserved;
			if (source == eSource.Service_User)
			{
				if (value == 0x01) reason = eReason.No_Reason_Given;
				else if (value == 0x02) reason = eReason.Application_Context_Name_Not_Supported;
				else if (value == 0x03) reason = eReason.Calling_AE_Title_Not_Recognized;
				else if (value == 0x07) reason = eReason.Called_AE_Title_Not_Recognized;
			}
			else if (source == eSource.Service_Provider_ACSE)
			{
				if (value == 0x01) reason = eReason.No_Reason_Given;
				else if (value == 0x02) reason = eReason.Protocol_Version_Not_Supported;
			}
			else if (source == eSource.Service_Provider_Presentation)
			{
				if (value == 0x01) reason = eReason.Temporary_Congestion;
				else if (value == 0x02) reason = eReason.Local_Limit_Exceeded;
			}

			return reason;
		}


		/// <summary>
		/// Inverse of GetReason for the pairs it knows; any reason the source does not define,
		/// including Reserved, is encoded as 0x01.
		/// </summary>
		private static byte GetReasonBayte(eSource source, eReason reason)
		{
			if (source == eSource.Service_User)
			{
				if (reason == eReason.No_Reason_Given) return 0x01;
				if (reason == eReason.Application_Context_Name_Not_Supported) return 0x02;
				if (reason == eReason.Calling_AE_Title_Not_Recognized) return 0x03;
				if (reason == eReason.Called_AE_Title_Not_Recognized) return 0x07;
			}
			else if (source == eSource.Service_Provider_ACSE)
			{
				if (reason == eReason.No_Reason_Given) return 0x01;
				if (reason == eReason.Protocol_Version_Not_Supported) return 0x02;
			}
			else if (source == eSource.Service_Provider_Presentation)
			{
				if (reason == eReason.Temporary_Congestion) return 0x01;
				if (reason == eReason.Local_Limit_Exceeded) return 0x02;
			}

			return 0x01;
		}

		#endregion

	}
}
