/*
 * Two protobuf messages for the mail client are defined here. GetPermissionCarrierReply carries
 * two 64-bit identifiers, a flag and six unsigned size counters. AddNewMailRequest carries eight
 * strings and a signed size. In both types, the stream-based WriteTo and MergeFrom hand off to the
 * library, which calls back into the explicit IBufferMessage members to emit or consume tagged
 * fields. A field holding its default value (zero, false or an empty string) is never written,
 * sized, hashed or merged, so a default and an absent field look the same. Unrecognised tags are
 * kept in an unknown-field set that is written back out, compared and hashed along with the known
 * fields.
 */
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace IxdeTec.Client.Mail {

	/// <summary>
	/// Message of three identifier-like values and six unsigned 32-bit sizes, all encoded as
	/// varints with wire type 0, so each tag is just the field number shifted left by three.
	/// </summary>
	[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
	public sealed class GetPermissionCarrierReply : pb::IMessage<GetPermissionCarrierReply>
		, pb::IBufferMessage
	{
		/// <summary>
		/// Shared parser whose factory builds an empty instance, which the library then fills
		/// through InternalMergeFrom.
		/// </summary>
		private static readonly pb::MessageParser<GetPermissionCarrierReply> _parser = new pb::MessageParser<GetPermissionCarrierReply>(() => new GetPermissionCarrierReply());
		/// <summary>
		/// Holds tags this type does not recognise; it stays null until the first unknown tag is
		/// read or merged in.
		/// </summary>
		private pb::UnknownFieldSet _unknownFields;

		/// <summary>
		/// Field numbers fix the wire tags: field 1 gives tag 8, field 9 gives tag 72, and all nine
		/// fit in a single tag byte because each number is below 16.
		/// </summary>
		public const int AccountIdFieldNumber = 1;
		private ulong accountId_;

		public const int ShipUserFieldNumber = 2;
		private bool shipUser_;

		public const int CarrierIdFieldNumber = 3;
		private ulong carrierId_;

		public const int LowSizeFieldNumber = 4;
		private uint lowSize_;

		public const int NormalSizeFieldNumber = 5;
		private uint normalSize_;

		public const int HighSizeFieldNumber = 6;
		private uint highSize_;

		public const int LowSizeToShipFieldNumber = 7;
		private uint lowSizeToShip_;

		public const int NormalSizeToShipFieldNumber = 8;
		private uint normalSizeToShip_;

		public const int HighSizeToShipFieldNumber = 9;
		private uint highSizeToShip_;

		public static pb::MessageParser<GetPermissionCarrierReply> Parser { get { return _parser; } }

		/// <summary>
		/// Index 0 ties this type to the first message in the reflection descriptor; reordering
		/// messages there would break the link.
		/// </summary>
		public static pbr::MessageDescriptor Descriptor {
			get { return global::IxdeTec.Client.Mail.MailReflection.Descriptor.MessageTypes[0]; }
		}

		pbr::MessageDescriptor pb::IMessage.Descriptor {
			get { return Descriptor; }
		}

		public GetPermissionCarrierReply() {
		}
		/// <summary>
		/// Value fields are copied directly; the unknown-field set is cloned so that later merges
		/// into the copy do not alter the source.
		/// </summary>
		public GetPermissionCarrierReply(GetPermissionCarrierReply other) : this() {
			accountId_ = other.accountId_;
			shipUser_ = other.shipUser_;
			carrierId_ = other.carrierId_;
			lowSize_ = other.lowSize_;
			normalSize_ = other.normalSize_;
			highSize_ = other.highSize_;
			lowSizeToShip_ = other.lowSizeToShip_;
			normalSizeToShip_ = other.normalSizeToShip_;
			highSizeToShip_ = other.highSizeToShip_;
			_unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
		}
		public GetPermissionCarrierReply Clone() {
			return new GetPermissionCarrierReply(this);
		}
		public ulong AccountId {
			get { return accountId_; }
			set {
				accountId_ = value;
			}
		}

		public bool ShipUser {
			get { return shipUser_; }
			set {
				shipUser_ = value;
			}
		}

		public ulong CarrierId {
			get { return carrierId_; }
			set {
				carrierId_ = value;
			}
		}

		public uint LowSize {
			get { return lowSize_; }
			set {
				lowSize_ = value;
			}
		}

		public uint NormalSize {
			get { return normalSize_; }
			set {
				normalSize_ = value;
			}
		}

		public uint HighSize {
			get { return highSize_; }
			set {
				highSize_ = value;
			}
		}

		public uint LowSizeToShip {
			get { return lowSizeToShip_; }
			set {
				lowSizeToShip_ = value;
			}
		}

		public uint NormalSizeToShip {
			get { return normalSizeToShip_; }
			set {
				normalSizeToShip_ = value;
			}
		}

		public uint HighSizeToShip {
			get { return highSizeToShip_; }
			set {
				highSizeToShip_ = value;
			}
		}

		/// <summary>
		/// A different runtime type yields null from the cast and therefore false.
		/// </summary>
		public override bool Equals(object other) {
			return Equals(other as GetPermissionCarrierReply);
		}

		/// <summary>
		/// Compares every known field in declaration order and stops at the first mismatch; equal
		/// known fields still differ if their unknown fields differ.
		/// </summary>
		public bool Equals(GetPermissionCarrierReply other) {
			if (ReferenceEquals(other, null)) {
				return false;
			}
			if (ReferenceEquals(other, this)) {
				return true;
			}
			if (AccountId != other.AccountId) return false;
			if (ShipUser != other.ShipUser) return false;
			if (CarrierId != other.CarrierId) return false;
			if (LowSize != other.LowSize) return false;
			if (NormalSize != other.NormalSize) return false;
			if (HighSize != other.HighSize) return false;
			if (LowSizeToShip != other.LowSizeToShip) return false;
			if (NormalSizeToShip != other.NormalSizeToShip) return false;
			if (HighSizeToShip != other.HighSizeToShip) return false;
			return Equals(_unknownFields, other._unknownFields);
		}

		/// <summary>
		/// Starts from 1 and XORs in only non-default fields, so a message equal to its defaults
		/// hashes to 1 when no unknown fields are present.
		/// </summary>
		public override int GetHashCode() {
			int hash = 1;
			if (AccountId != 0UL) hash ^= AccountId.GetHashCode();
			if (ShipUser != false) hash ^= ShipUser.GetHashCode();
			if (CarrierId != 0UL) hash ^= CarrierId.GetHashCode();
			if (LowSize != 0) hash ^= LowSize.GetHashCode();
			if (NormalSize != 0) hash ^= NormalSize.GetHashCode();
			if (HighSize != 0) hash ^= HighSize.GetHashCode();
			if (LowSizeToShip != 0) hash ^= LowSizeToShip.GetHashCode();
			if (NormalSizeToShip != 0) hash ^= NormalSizeToShip.GetHashCode();
			if (HighSizeToShip != 0) hash ^= HighSizeToShip.GetHashCode();
			if (_unknownFields != null) {
				hash ^= _unknownFields.GetHashCode();
			}
			return hash;
		}

		public override string ToString() {
			return pb::JsonFormatter.ToDiagnosticString(this);
		}

		public void WriteTo(pb::CodedOutputStream output) {
			output.WriteRawMessage(this);
		}
		/// <summary>
		/// Writes fields in ascending field number, skipping defaults; CalculateSize must count
		/// exactly these bytes, since the library sizes buffers from it.
		/// </summary>
		void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
			if (AccountId != 0UL) {
				// Tag 8 = (1 << 3) | 0: field 1 with varint wire type.
				output.WriteRawTag(8);
				output.WriteUInt64(AccountId);
			}
			if (ShipUser != false) {
				// Tag 16 marks field 2; a true flag is written as the single varint byte 1.
				output.WriteRawTag(16);
				output.WriteBool(ShipUser);
			}
			if (CarrierId != 0UL) {
				output.WriteRawTag(24);
				output.WriteUInt64(CarrierId);
			}
			if (LowSize != 0) {
				output.WriteRawTag(32);
				output.WriteUInt32(LowSize);
			}
			if (NormalSize != 0) {
				output.WriteRawTag(40);
				output.WriteUInt32(NormalSize);
			}
			if (HighSize != 0) {
				output.WriteRawTag(48);
				output.WriteUInt32(HighSize);
			}
			if (LowSizeToShip != 0) {
				output.WriteRawTag(56);
				output.WriteUInt32(LowSizeToShip);
			}
			if (NormalSizeToShip != 0) {
				output.WriteRawTag(64);
				output.WriteUInt32(NormalSizeToShip);
			}
			if (HighSizeToShip != 0) {
				// Tag 72 is field 9; unknown fields follow the last known field.
				output.WriteRawTag(72);
				output.WriteUInt32(HighSizeToShip);
			}
			if (_unknownFields != null) {
				_unknownFields.WriteTo(ref output);
			}
		}

		/// <summary>
		/// Each present field costs one tag byte plus its varint length. For example, AccountId =
		/// 300 needs two varint bytes, giving 1 + 2 = 3.
		/// </summary>
		public int CalculateSize() {
			int size = 0;
			if (AccountId != 0UL) {
				size += 1 + pb::CodedOutputStream.ComputeUInt64Size(AccountId);
			}
			if (ShipUser != false) {
				// One tag byte plus one byte for the encoded boolean.
				size += 1 + 1;
			}
			if (CarrierId != 0UL) {
				size += 1 + pb::CodedOutputStream.ComputeUInt64Size(CarrierId);
			}
			if (LowSize != 0) {
				size += 1 + pb::CodedOutputStream.ComputeUInt32Size(LowSize);
			}
			if (NormalSize != 0) {
				size += 1 + pb::CodedOutputStream.ComputeUInt32Size(NormalSize);
			}
			if (HighSize != 0) {
				size += 1 + pb::CodedOutputStream.ComputeUInt32Size(HighSize);
			}
			if (LowSizeToShip != 0) {
				size += 1 + pb::CodedOutputStream.ComputeUInt32Size(LowSizeToShip);
			}
			if (NormalSizeToShip != 0) {
				size += 1 + pb::CodedOutputStream.ComputeUInt32Size(NormalSizeToShip);
			}
			if (HighSizeToShip != 0) {
				size += 1 + pb::CodedOutputStream.ComputeUInt32Size(HighSizeToShip);
			}
			if (_unknownFields != null) {
				size += _unknownFields.CalculateSize();
			}
			return size;
		}

		/// <summary>
		/// Copies only non-default values from other, so a zero or false in other can never clear a
		/// value already set here; a null argument is ignored.
		/// </summary>
		public void MergeFrom(GetPermissionCarrierReply other) {
			if (other == null) {
				return;
			}
			if (other.AccountId != 0UL) {
				AccountId = other.AccountId;
			}
			if (other.ShipUser != false) {
				ShipUser = other.ShipUser;
			}
			if (other.CarrierId != 0UL) {
				CarrierId = other.CarrierId;
			}
			if (other.LowSize != 0) {
				LowSize = other.LowSize;
			}
			if (other.NormalSize != 0) {
				NormalSize = other.NormalSize;
			}
			if (other.HighSize != 0) {
				HighSize = other.HighSize;
			}
			if (other.LowSizeToShip != 0) {
				LowSizeToShip = other.LowSizeToShip;
			}
			if (other.NormalSizeToShip != 0) {
				NormalSizeToShip = other.NormalSizeToShip;
			}
			if (other.HighSizeToShip != 0) {
				HighSizeToShip = other.HighSizeToShip;
			}
			// Unknown fields from both sides are combined rather than replaced.
			_unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
		}

		public void MergeFrom(pb::CodedInputStream input) {
			input.ReadRawMessage(this);
		}
		/// <summary>
		/// Reads tags until ReadTag returns 0 at the end of input. A repeated tag simply overwrites
		/// the earlier value, so the last occurrence wins.
		/// </summary>
		void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
			uint tag;
			while ((tag = input.ReadTag()) != 0) {
				switch (tag) {
					// Any tag not listed, including a known field number arriving with an
					// unexpected wire type, is stored as an unknown field.
					default:
						_unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
						break;
					// Tag 8 is field 1 as a varint; the remaining cases follow the same pattern,
					// up to tag 72 for field 9.
					case 8: {
						AccountId = input.ReadUInt64();
						break;
					}
					case 16: {
						ShipUser = input.ReadBool();
						break;
					}
					case 24: {
						CarrierId = input.ReadUInt64();
						break;
					}
					case 32: {
						LowSize = input.ReadUInt32();
						break;
					}
					case 40: {
						NormalSize = input.ReadUInt32();
						break;
					}
					case 48: {
						HighSize = input.ReadUInt32();
						break;
					}
					case 56: {
						LowSizeToShip = input.ReadUInt32();
						break;
					}
					case 64: {
						NormalSizeToShip = input.ReadUInt32();
						break;
					}
					case 72: {
						HighSizeToShip = input.ReadUInt32();
						break;
					}
				}
			}
		}

	}

	/// <summary>
	/// Message of eight strings and one signed 64-bit size; strings use length-delimited encoding,
	/// so their tags are the field number shifted left by three, plus 2.
	/// </summary>
	[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
	public sealed class AddNewMailRequest : pb::IMessage<AddNewMailRequest>
		, pb::IBufferMessage
	{
		/// <summary>
		/// Shared parser that starts from an empty instance and fills it through InternalMergeFrom.
		/// </summary>
		private static readonly pb::MessageParser<AddNewMailRequest> _parser = new pb::MessageParser<AddNewMailRequest>(() => new AddNewMailRequest());
		private pb::UnknownFieldSet _unknownFields;

		public const int ToFieldNumber = 1;
		/// <summary>
		/// Every string field starts as an empty string, and its setter rejects null, so the Length
		/// checks below can never meet a null.
		/// </summary>
		private string to_ = "";

		public const int CcFieldNumber = 2;
		private string cc_ = "";

		public const int BccFieldNumber = 3;
		private string bcc_ = "";

		public const int FromFieldNumber = 4;
		private string from_ = "";

		public const int SubjectFieldNumber = 5;
		private string subject_ = "";

		/// <summary>
		/// Field 6 is the only non-string field, encoded as a signed varint.
		/// </summary>
		public const int SizeFieldNumber = 6;
		private long size_;

		public const int FilenameFieldNumber = 7;
		private string filename_ = "";

		public const int MailIdFieldNumber = 8;
		private string mailId_ = "";

		public const int GarratoMailIdFieldNumber = 9;
		private string garratoMailId_ = "";

		public static pb::MessageParser<AddNewMailRequest> Parser { get { return _parser; } }

		public static pbr::MessageDescriptor Descriptor {
			// Index 1 binds this type to the second message in the reflection descriptor.
			get { return global::IxdeTec.Client.Mail.MailReflection.Descriptor.MessageTypes[1]; }
		}

		pbr::MessageDescriptor pb::IMessage.Descriptor {
			get { return Descriptor; }
		}

		public AddNewMailRequest() {
		}
		/// <summary>
		/// Strings are immutable, so sharing the references with other is enough; only the
		/// unknown-field set is cloned.
		/// </summary>
		public AddNewMailRequest(AddNewMailRequest other) : this() {
			to_ = other.to_;
			cc_ = other.cc_;
			bcc_ = other.bcc_;
			from_ = other.from_;
			subject_ = other.subject_;
			size_ = other.size_;
			filename_ = other.filename_;
			mailId_ = other.mailId_;
			garratoMailId_ = other.garratoMailId_;
			_unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
		}
		public AddNewMailRequest Clone() {
			return new AddNewMailRequest(this);
		}
		public string To {
			get { return to_; }
			set {
				// CheckNotNull throws ArgumentNullException for null, so clearing a field means
				// assigning an empty string.
				to_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
			}
		}

		public string Cc {
			get { return cc_; }
			set {
				cc_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
			}
		}

		public string Bcc {
			get { return bcc_; }
			set {
				bcc_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
			}
		}

		public string From {
			get { return from_; }
			set {
				from_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
			}
		}

		public string Subject {
			get { return subject_; }
			set {
				subject_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
			}
		}

		/// <summary>
		/// Negative sizes are allowed, but as an int64 varint a negative value always takes ten
		/// bytes on the wire.
		/// </summary>
		public long Size {
			get { return size_; }
			set {
				size_ = value;
			}
		}

		public string Filename {
			get { return filename_; }
			set {
				filename_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
			}
		}

		public string MailId {
			get { return mailId_; }
			set {
				mailId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
			}
		}

		public string GarratoMailId {
			get { return garratoMailId_; }
			set {
				garratoMailId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
			}
		}

		public override bool Equals(object other) {
			return Equals(other as AddNewMailRequest);
		}

		/// <summary>
		/// Uses string value equality on each field, then compares the unknown fields.
		/// </summary>
		public bool Equals(AddNewMailRequest other) {
			if (ReferenceEquals(other, null)) {
				return false;
			}
			if (ReferenceEquals(other, this)) {
				return true;
			}
			if (To != other.To) return false;
			if (Cc != other.Cc) return false;
			if (Bcc != other.Bcc) return false;
			if (From != other.From) return false;
			if (Subject != other.Subject) return false;
			if (Size != other.Size) return false;
			if (Filename != other.Filename) return false;
			if (MailId != other.MailId) return false;
			if (GarratoMailId != other.GarratoMailId) return false;
			return Equals(_unknownFields, other._unknownFields);
		}

		/// <summary>
		/// Skips empty strings and a zero size, matching the rule that defaults are not serialised;
		/// a message with only defaults and no unknown fields hashes to 1.
		/// </summary>
		public override int GetHashCode() {
			int hash = 1;
			if (To.Length != 0) hash ^= To.GetHashCode();
			if (Cc.Length != 0) hash ^= Cc.GetHashCode();
			if (Bcc.Length != 0) hash ^= Bcc.GetHashCode();
			if (From.Length != 0) hash ^= From.GetHashCode();
			if (Subject.Length != 0) hash ^= Subject.GetHashCode();
			if (Size != 0L) hash ^= Size.GetHashCode();
			if (Filename.Length != 0) hash ^= Filename.GetHashCode();
			if (MailId.Length != 0) hash ^= MailId.GetHashCode();
			if (GarratoMailId.Length != 0) hash ^= GarratoMailId.GetHashCode();
			if (_unknownFields != null) {
				hash ^= _unknownFields.GetHashCode();
			}
			return hash;
		}

		public override string ToString() {
			return pb::JsonFormatter.ToDiagnosticString(this);
		}

		public void WriteTo(pb::CodedOutputStream output) {
			output.WriteRawMessage(this);
		}
		/// <summary>
		/// String fields use wire type 2 (length-delimited), so To (field 1) has tag 10 = (1
		/// &lt;&lt; 3) | 2 and GarratoMailId (field 9) has tag 74. Size (field 6) is a varint with
		/// tag 48.
		/// </summary>
		void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
			if (To.Length != 0) {
				output.WriteRawTag(10);
				output.WriteString(To);
			}
			if (Cc.Length != 0) {
				output.WriteRawTag(18);
				output.WriteString(Cc);
			}
			if (Bcc.Length != 0) {
				output.WriteRawTag(26);
				output.WriteString(Bcc);
			}
			if (From.Length != 0) {
				output.WriteRawTag(34);
				output.WriteString(From);
			}
			if (Subject.Length != 0) {
				output.WriteRawTag(42);
				output.WriteString(Subject);
			}
			if (Size != 0L) {
				output.WriteRawTag(48);
				output.WriteInt64(Size);
			}
			if (Filename.Length != 0) {
				output.WriteRawTag(58);
				output.WriteString(Filename);
			}
			if (MailId.Length != 0) {
				output.WriteRawTag(66);
				output.WriteString(MailId);
			}
			if (GarratoMailId.Length != 0) {
				output.WriteRawTag(74);
				output.WriteString(GarratoMailId);
			}
			if (_unknownFields != null) {
				_unknownFields.WriteTo(ref output);
			}
		}

		/// <summary>
		/// Must agree byte for byte with InternalWriteTo. For example, To = "abc" costs 1 tag byte
		/// + 1 length byte + 3 UTF-8 bytes = 5.
		/// </summary>
		public int CalculateSize() {
			int size = 0;
			if (To.Length != 0) {
				size += 1 + pb::CodedOutputStream.ComputeStringSize(To);
			}
			if (Cc.Length != 0) {
				size += 1 + pb::CodedOutputStream.ComputeStringSize(Cc);
			}
			if (Bcc.Length != 0) {
				size += 1 + pb::CodedOutputStream.ComputeStringSize(Bcc);
			}
			if (From.Length != 0) {
				size += 1 + pb::CodedOutputStream.ComputeStringSize(From);
			}
			if (Subject.Length != 0) {
				size += 1 + pb::CodedOutputStream.ComputeStringSize(Subject);
			}
			if (Size != 0L) {
				// One tag byte plus the varint length of Size: 1 byte for 0 to 127, and 10 bytes
				// for any negative value.
				size += 1 + pb::CodedOutputStream.ComputeInt64Size(Size);
			}
			if (Filename.Length != 0) {
				size += 1 + pb::CodedOutputStream.ComputeStringSize(Filename);
			}
			if (MailId.Length != 0) {
				size += 1 + pb::CodedOutputStream.ComputeStringSize(MailId);
			}
			if (GarratoMailId.Length != 0) {
				size += 1 + pb::CodedOutputStream.ComputeStringSize(GarratoMailId);
			}
			if (_unknownFields != null) {
				size += _unknownFields.CalculateSize();
			}
			return size;
		}

		/// <summary>
		/// Only non-empty strings and a non-zero size overwrite values here, so merging a message
		/// with an empty To leaves the current To untouched; a null argument is ignored.
		/// </summary>
		public void MergeFrom(AddNewMailRequest other) {
			if (other == null) {
				return;
			}
			if (other.To.Length != 0) {
				To = other.To;
			}
			if (other.Cc.Length != 0) {
				Cc = other.Cc;
			}
			if (other.Bcc.Length != 0) {
				Bcc = other.Bcc;
			}
			if (other.From.Length != 0) {
				From = other.From;
			}
			if (other.Subject.Length != 0) {
				Subject = other.Subject;
			}
			if (other.Size != 0L) {
				Size = other.Size;
			}
			if (other.Filename.Length != 0) {
				Filename = other.Filename;
			}
			if (other.MailId.Length != 0) {
				MailId = other.MailId;
			}
			if (other.GarratoMailId.Length != 0) {
				GarratoMailId = other.GarratoMailId;
			}
			// Unknown fields from other are appended to this message's set.
			_unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
		}

		public void MergeFrom(pb::CodedInputStream input) {
			input.ReadRawMessage(this);
		}
		/// <summary>
		/// Loops over tags until the end of input is signalled by 0; a later occurrence of the same
		/// field replaces the earlier value.
		/// </summary>
		void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
			uint tag;
			while ((tag = input.ReadTag()) != 0) {
				switch (tag) {
					// Unmatched tags, including a known field sent with a different wire type, go
					// to the unknown-field set and are written back on serialisation.
					default:
						_unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
						break;
					case 10: {
						To = input.ReadString();
						break;
					}
					case 18: {
						Cc = input.ReadString();
						break;
					}
					case 26: {
						Bcc = input.ReadString();
						break;
					}
					case 34: {
						From = input.ReadString();
						break;
					}
					case 42: {
						Subject = input.ReadString();
						break;
					}
					// Tag 48 is field 6 with varint wire type, read as a signed 64-bit value.
					case 48: {
						Size = input.ReadInt64();
						break;
					}
					case 58: {
						Filename = input.ReadString();
						break;
					}
					case 66: {
						MailId = input.ReadString();
						break;
					}
					// Tag 74 = (9 << 3) | 2, the last known field.
					case 74: {
						GarratoMailId = input.ReadString();
						break;
					}
				}
			}
		}

	}

}

#endregion
