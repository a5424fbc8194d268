/*
 * Keeps one shared DcmTransferSyntax per transfer-syntax UID; the static constructor builds them
 * once, and they are looked up by UID string. Each instance records whether values use implicit or
 * explicit VR, the byte order, and whether pixel data is native or encapsulated. GetInstance
 * returns the registered object, or null for an unknown UID. Default and GetDefaultTransferSyntax
 * both return the implicit VR little-endian entry. Equality and hashing go by the UID string
 * alone, so two distinct objects with the same UID compare equal.
 */
using Themisto.Common;
using Themisto.IO;
using System;
using System.Collections.Generic;
using System.Text;

namespace Themisto.Data
{
	public class DcmTransferSyntax
	{
		#region Static Methods
		/// <summary>
		/// Registry keyed by UID string; it is filled only in the static constructor, so every
		/// lookup after type initialization sees a fixed set.
		/// </summary>
		private static readonly Dictionary<string, DcmTransferSyntax> syntax;

		/// <summary>
		/// Default transfer syntax
		/// </summary>
		public static DcmTransferSyntax Default
		{
			// Uses the indexer, which would throw KeyNotFoundException for a missing key; the
			// static constructor always registers this key.
			get { return syntax[DcmUID.ImplicitVRLittleEndian.UID]; }
		}

		/// <summary>
		/// Initializes static members
		/// </summary>
		static DcmTransferSyntax()
		{
			#region Initialize Transfer Syntax
			// Entries are stored through the indexer, so registering the same UID twice keeps the
			// last entry instead of throwing.
			syntax = new Dictionary<string, DcmTransferSyntax>();

			#region Native DICOM Syntax
			// Implicit VR little endian is the only entry without explicit VR, and it is the one
			// that Default returns.
			syntax[DcmUID.ImplicitVRLittleEndian.UID] = new DcmTransferSyntax(DcmUID.ImplicitVRLittleEndian, eSyntax.ImplicitVR,
				DcmStream.eEndian.Little, eFormat.None);
			syntax[DcmUID.ExplicitVRLittleEndian.UID] = new DcmTransferSyntax(DcmUID.ExplicitVRLittleEndian, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.None);
			// The deflated syntax is registered with format None, so it is treated as native, not
			// encapsulated.
			syntax[DcmUID.DeflatedExplicitVRLittleEndian.UID] = new DcmTransferSyntax(DcmUID.DeflatedExplicitVRLittleEndian, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.None);
			// The only entry with big-endian byte order.
			syntax[DcmUID.ExplicitVRBigEndian.UID] = new DcmTransferSyntax(DcmUID.ExplicitVRBigEndian, eSyntax.ExplicitVR,
				DcmStream.eEndian.Big, eFormat.None);
			#endregion

			#region Encapsulated DICOM Syntax
			// Every encapsulated entry, from MPEG2 down to XML encoding, uses explicit VR and
			// little-endian byte order; only the UID differs between them.
			syntax[DcmUID.MPEG2MainProfileMainLevel.UID] = new DcmTransferSyntax(DcmUID.MPEG2MainProfileMainLevel, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGBaselineProcess1.UID] = new DcmTransferSyntax(DcmUID.JPEGBaselineProcess1, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGExtendedProcess2_4.UID] = new DcmTransferSyntax(DcmUID.JPEGExtendedProcess2_4, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGExtendedProcess3_5.UID] = new DcmTransferSyntax(DcmUID.JPEGExtendedProcess3_5, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGSpectralSelectionNonHierarchicalProcess6_8.UID] = new DcmTransferSyntax(DcmUID.JPEGSpectralSelectionNonHierarchicalProcess6_8, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGSpectralSelectionNonHierarchicalProcess7_9.UID] = new DcmTransferSyntax(DcmUID.JPEGSpectralSelectionNonHierarchicalProcess7_9, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGFullProgressionNonHierarchicalProcess10_12.UID] = new DcmTransferSyntax(DcmUID.JPEGFullProgressionNonHierarchicalProcess10_12, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGFullProgressionNonHierarchicalProcess11_13.UID] = new DcmTransferSyntax(DcmUID.JPEGFullProgressionNonHierarchicalProcess11_13, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGLosslessNonHierarchicalProcess14.UID] = new DcmTransferSyntax(DcmUID.JPEGLosslessNonHierarchicalProcess14, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGLosslessNonHierarchicalProcess15.UID] = new DcmTransferSyntax(DcmUID.JPEGLosslessNonHierarchicalProcess15, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGExtendedHierarchicalProcess16_18.UID] = new DcmTransferSyntax(DcmUID.JPEGExtendedHierarchicalProcess16_18, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGExtendedHierarchicalProcess17_19.UID] = new DcmTransferSyntax(DcmUID.JPEGExtendedHierarchicalProcess17_19, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGSpectralSelectionHierarchicalProcess20_22.UID] = new DcmTransferSyntax(DcmUID.JPEGSpectralSelectionHierarchicalProcess20_22, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGSpectralSelectionHierarchicalProcess21_23.UID] = new DcmTransferSyntax(DcmUID.JPEGSpectralSelectionHierarchicalProcess21_23, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGFullProgressionHierarchicalProcess24_26.UID] = new DcmTransferSyntax(DcmUID.JPEGFullProgressionHierarchicalProcess24_26, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGFullProgressionHierarchicalProcess25_27.UID] = new DcmTransferSyntax(DcmUID.JPEGFullProgressionHierarchicalProcess25_27, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGLosslessHierarchicalProcess28.UID] = new DcmTransferSyntax(DcmUID.JPEGLosslessHierarchicalProcess28, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGLosslessHierarchicalProcess29.UID] = new DcmTransferSyntax(DcmUID.JPEGLosslessHierarchicalProcess29, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGLosslessProcess14SV1.UID] = new DcmTransferSyntax(DcmUID.JPEGLosslessProcess14SV1, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);

			// The JPEG-LS, JPEG 2000, JPIP and RLE entries follow the same explicit VR,
			// little-endian, encapsulated pattern as the JPEG entries above.
			syntax[DcmUID.JPEGLSLosslessImageCompression.UID] = new DcmTransferSyntax(DcmUID.JPEGLSLosslessImageCompression, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEGLSLossyNearLosslessImageCompression.UID] = new DcmTransferSyntax(DcmUID.JPEGLSLossyNearLosslessImageCompression, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEG2000ImageCompression.UID] = new DcmTransferSyntax(DcmUID.JPEG2000ImageCompression, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEG2000ImageCompressionLosslessOnly.UID] = new DcmTransferSyntax(DcmUID.JPEG2000ImageCompressionLosslessOnly, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEG2000Part2MulticomponentImageCompressionLosslessOnly.UID] = new DcmTransferSyntax(DcmUID.JPEG2000Part2MulticomponentImageCompressionLosslessOnly, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPEG2000Part2MulticomponentImageCompression.UID] = new DcmTransferSyntax(DcmUID.JPEG2000Part2MulticomponentImageCompression, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPIPReferenced.UID] = new DcmTransferSyntax(DcmUID.JPIPReferenced, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.JPIPReferencedDeflate.UID] = new DcmTransferSyntax(DcmUID.JPIPReferencedDeflate, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.RLELossless.UID] = new DcmTransferSyntax(DcmUID.RLELossless, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);

			// The MIME and XML encodings are also marked encapsulated, although they are not image
			// codecs.
			syntax[DcmUID.RFC2557MIMEEncapsulation.UID] = new DcmTransferSyntax(DcmUID.RFC2557MIMEEncapsulation, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			syntax[DcmUID.XMLEncoding.UID] = new DcmTransferSyntax(DcmUID.XMLEncoding, eSyntax.ExplicitVR,
				DcmStream.eEndian.Little, eFormat.Encapsulated);
			#endregion
			#endregion
		}

		/// <summary>
		/// Returns null instead of throwing for a UID that is not in the registry, so callers must
		/// check the result; a null uid makes ContainsKey throw ArgumentNullException.
		/// </summary>
		public static DcmTransferSyntax GetInstance(string uid)
		{
			if (!syntax.ContainsKey(uid))
			{
				return null;
			}
			return syntax[uid];
		}

		#endregion

		/// <summary>
		/// Enumnerates Syntax type
		/// </summary>
		public enum eSyntax
		{
			/// <summary>
			/// ImplicitVR means element VRs are not written in the data stream; ExplicitVR means
			/// each element carries its VR.
			/// </summary>
			ImplicitVR = 0x00,
			ExplicitVR = 0x01,
		}

		/// <summary>
		/// Enumerates format type (Native DICOM or Encapsulated format)
		/// </summary>
		public enum eFormat
		{
			/// <summary>
			/// None marks native pixel data; Encapsulated marks pixel data that is wrapped in
			/// fragments, such as compressed frames.
			/// </summary>
			None = 0x00,
			Encapsulated = 0x01,
		}

		/// <summary>
		/// UID
		/// </summary>
		private DcmUID uid;

		/// <summary>
		/// UID 
		/// </summary>
		public string Uid
		{
			// Read from the DcmUID given at construction; it is the key that equality and hashing
			// use.
			get { return uid.UID; }
		}

		/// <summary>
		/// UID :Bytes
		/// </summary>
		public byte[] UidValue
		{
			// Encoding.GetBytes builds a new ASCII array on every read, so changing the returned
			// array does not affect the instance.
			get { return Encoding.ASCII.GetBytes(Uid); }
		}

		/// <summary>
		/// Description
		/// </summary>
		public string Description
		{
			get { return uid.Description; }
		}

		/// <summary>
		/// Syntax  eSyntax
		/// </summary>
		public eSyntax Syntax
		{
			get;
			private set;
		}

		/// <summary>
		/// Endian  DcmStream.eEndian
		/// </summary>
		public DcmStream.eEndian Endian
		{
			get;
			private set;
		}

		/// <summary>
		/// Format  DcmTransferSyntax.eFormat
		/// </summary>
		public eFormat Format
		{
			get;
			private set;
		}

		/// <summary>
		/// DcmTransferSyntax
		/// </summary>
		private DcmTransferSyntax()
		{
		}

		/// <summary>
		/// Convert string
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Delegates to the DcmUID's own string form.
			return uid.ToString();
		}

		public static DcmTransferSyntax GetDefaultTransferSyntax()
		{
			// Returns the same registered object as the Default property.
			return syntax[DcmUID.ImplicitVRLittleEndian.UID];
		}

		/// <summary>
		/// Internal, so only this assembly can create syntaxes; the static constructor uses it to
		/// fill the registry.
		/// </summary>
		internal DcmTransferSyntax(DcmUID dcmUID,
			eSyntax syntax,
			DcmStream.eEndian endian,
			eFormat format)
		{
			uid = dcmUID;
			Syntax = syntax;
			Endian = endian;
			Format = format;
		}


		#region Operation
		public static bool operator ==(DcmTransferSyntax a, DcmTransferSyntax b)
		{
			// Covers both the same object and both arguments being null, which count as equal.
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			// The casts to object compare references; using == on the typed values here would call
			// this operator again and recurse without end.
			if (((object)a == null) || ((object)b == null))
			{
				return false;
			}

			// Equality is by UID string only; Syntax, Endian and Format are not compared.
			return (a.Uid == b.Uid);
		}

		public static bool operator !=(DcmTransferSyntax a, DcmTransferSyntax b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			// The type test rejects null and other types before the typed comparison runs.
			return ((obj is DcmTransferSyntax) && (this == (DcmTransferSyntax)obj));
		}

		public override int GetHashCode()
		{
			// Hashes the same UID string that == compares, so equal instances share a hash code
			// and behave correctly as dictionary keys.
			return Uid.GetHashCode();
		}
		#endregion
	}
}
