/*
 * Holds the reply to an account-details request as a protobuf message whose single oneof carries
 * either an AccountDetails payload or a well-known Empty, never both at once. The private pair
 * reply_ and replyCase_ is the only state for that choice. The two typed properties read it
 * through a case check and always write both members together, so the last assignment decides
 * which arm is live. Parsing runs from MergeFrom(CodedInputStream) or Parser into
 * InternalMergeFrom, writing runs from WriteTo into InternalWriteTo, and CalculateSize must count
 * exactly the bytes InternalWriteTo emits.
 */
using Google.Protobuf.WellKnownTypes;
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Access.Client.Shared
{
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class GetAccountDetailsReply : pb::IMessage<GetAccountDetailsReply>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser; its factory builds a fresh empty instance for each parse, which then fills
    /// itself through InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<GetAccountDetailsReply> _parser = new pb::MessageParser<GetAccountDetailsReply>(() => new GetAccountDetailsReply());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged; every use below either checks for
    /// null or hands it to an UnknownFieldSet helper.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GetAccountDetailsReply> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks the descriptor up by position 3 in the message list of AccountReflection.Descriptor,
      // so it depends on the order in which message types are listed there.
      get { return global::Access.Client.Shared.AccountReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetAccountDetailsReply() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetAccountDetailsReply(GetAccountDetailsReply other) : this() {
      // Deep copy: only the live arm is cloned, and a source in case None leaves the copy in None
      // as well.
      switch (other.ReplyCase) {
        case ReplyOneofCase.AccountDto:
          AccountDto = other.AccountDto.Clone();
          break;
        case ReplyOneofCase.Empty:
          Empty = other.Empty.Clone();
          break;
      }

      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GetAccountDetailsReply Clone() {
      return new GetAccountDetailsReply(this);
    }

    /// <summary>Field number for the "accountDto" field.</summary>
    public const int AccountDtoFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AccountDetails AccountDto {
      // Returns null whenever another arm or no arm is live, so callers test ReplyCase or null
      // rather than assuming a value.
      get { return replyCase_ == ReplyOneofCase.AccountDto ? (AccountDetails) reply_ : null; }
      set {
        // Assigning a value replaces whichever arm was live; assigning null moves the oneof to
        // None.
        reply_ = value;
        replyCase_ = value == null ? ReplyOneofCase.None : ReplyOneofCase.AccountDto;
      }
    }

    /// <summary>Field number for the "empty" field.</summary>
    public const int EmptyFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Empty Empty {
      // Same pattern as AccountDto: null unless Empty is the live arm.
      get { return replyCase_ == ReplyOneofCase.Empty ? (global::Google.Protobuf.WellKnownTypes.Empty) reply_ : null; }
      set {
        // Setting Empty to null also discards a live AccountDto, because both properties share
        // reply_ and replyCase_.
        reply_ = value;
        replyCase_ = value == null ? ReplyOneofCase.None : ReplyOneofCase.Empty;
      }
    }

    /// <summary>
    /// Holds the live arm's object, typed as object so one slot serves both arms; it only has
    /// meaning together with replyCase_.
    /// </summary>
    private object reply_;
    /// <summary>Enum of possible cases for the "reply" oneof.</summary>
    public enum ReplyOneofCase {
      None = 0,
      AccountDto = 1,
      Empty = 2,
    }
    /// <summary>
    /// Defaults to None, which matches reply_ being null in a new instance.
    /// </summary>
    private ReplyOneofCase replyCase_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ReplyOneofCase ReplyCase {
      get { return replyCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearReply() {
      replyCase_ = ReplyOneofCase.None;
      reply_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GetAccountDetailsReply);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GetAccountDetailsReply other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The getters return null for an inactive arm, so these checks compare only live payloads;
      // two replies that both sit in None compare equal when their unknown fields match.
      if (!object.Equals(AccountDto, other.AccountDto)) return false;
      if (!object.Equals(Empty, other.Empty)) return false;
      if (ReplyCase != other.ReplyCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // XOR of the live payload's hash and the case number; a reply in None with no unknown fields
      // hashes to 1 ^ 0 = 1.
      if (replyCase_ == ReplyOneofCase.AccountDto) hash ^= AccountDto.GetHashCode();
      if (replyCase_ == ReplyOneofCase.Empty) hash ^= Empty.GetHashCode();
      hash ^= (int) replyCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (replyCase_ == ReplyOneofCase.AccountDto) {
        // Tag 10 is field 1 with wire type 2 (length-delimited): (1 << 3) | 2. WriteMessage then
        // writes the length prefix and the body.
        output.WriteRawTag(10);
        output.WriteMessage(AccountDto);
      }
      if (replyCase_ == ReplyOneofCase.Empty) {
        // Tag 18 is field 2, wire type 2: (2 << 3) | 2. An Empty payload still goes out as a tag
        // plus a zero length, so the chosen arm survives a round trip.
        output.WriteRawTag(18);
        output.WriteMessage(Empty);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (replyCase_ == ReplyOneofCase.AccountDto) {
        // One byte for the tag, plus ComputeMessageSize's length prefix and body; for the Empty
        // arm that is 1 + 1 = 2 bytes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AccountDto);
      }
      if (replyCase_ == ReplyOneofCase.Empty) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Empty);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GetAccountDetailsReply other) {
      if (other == null) {
        return;
      }
      // If other is in None, this message is left untouched; otherwise other's arm wins. When this
      // held the other arm, the getter returns null, so a new instance replaces it before the
      // merge.
      switch (other.ReplyCase) {
        case ReplyOneofCase.AccountDto:
          if (AccountDto == null) {
            AccountDto = new global::Access.Client.Shared.AccountDetails();
          }
          AccountDto.MergeFrom(other.AccountDto);
          break;
        case ReplyOneofCase.Empty:
          if (Empty == null) {
            Empty = new global::Google.Protobuf.WellKnownTypes.Empty();
          }
          Empty.MergeFrom(other.Empty);
          break;
      }

      // Unknown fields from both sides are combined, not replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the current message, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Unmatched tags, including a known field number sent with a different wire type, are
            // stored rather than dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            global::Access.Client.Shared.AccountDetails subBuilder = new global::Access.Client.Shared.AccountDetails();
            // If the AccountDto arm is already live, its contents are copied into the new builder
            // first, so repeated occurrences of field 1 on the wire merge instead of the last one
            // replacing the rest.
            if (replyCase_ == ReplyOneofCase.AccountDto) {
              subBuilder.MergeFrom(AccountDto);
            }
            input.ReadMessage(subBuilder);
            // Assigning through the property also switches the case, so a field 1 read after a
            // field 2 leaves AccountDto as the live arm.
            AccountDto = subBuilder;
            break;
          }
          case 18: {
            global::Google.Protobuf.WellKnownTypes.Empty subBuilder = new global::Google.Protobuf.WellKnownTypes.Empty();
            // Same merge-then-assign rule as field 1, applied to the Empty arm.
            if (replyCase_ == ReplyOneofCase.Empty) {
              subBuilder.MergeFrom(Empty);
            }
            input.ReadMessage(subBuilder);
            Empty = subBuilder;
            break;
          }
        }
      }
    }
  }
}
