/*
 * Carries the result of a successful authentication as a protobuf message with three plain fields:
 * an int64 account id, an email string and an optional AccountDetails submessage. The scalar
 * fields follow proto3 rules, so 0 and the empty string are their defaults; those values are
 * neither written, hashed nor merged over existing values. Parsing enters through
 * MergeFrom(CodedInputStream) or Parser and ends in InternalMergeFrom. Writing enters through
 * WriteTo and ends in InternalWriteTo, and CalculateSize has to match that byte for byte.
 * Unrecognised tags are held in _unknownFields and written back out.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Access.Client.Shared
{
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SuccessfulAuthenticationReply : pb::IMessage<SuccessfulAuthenticationReply>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory gives each parse a new empty instance.
    /// </summary>
    private static readonly pb::MessageParser<SuccessfulAuthenticationReply> _parser = new pb::MessageParser<SuccessfulAuthenticationReply>(() => new SuccessfulAuthenticationReply());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SuccessfulAuthenticationReply> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 4 in the message list of AccountReflection.Descriptor; this class's reflection
      // data depends on that order.
      get { return global::Access.Client.Shared.AccountReflection.Descriptor.MessageTypes[4]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SuccessfulAuthenticationReply() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SuccessfulAuthenticationReply(SuccessfulAuthenticationReply other) : this() {
      // The id and email are copied directly, since a long is a value and a string is immutable;
      // only the submessage needs a deep Clone.
      appPasswordAccountId_ = other.appPasswordAccountId_;
      appPasswordAccountEmail_ = other.appPasswordAccountEmail_;
      // A null submessage stays null in the copy rather than becoming an empty AccountDetails.
      AccountDto = other.accountDto_ != null ? other.AccountDto.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SuccessfulAuthenticationReply Clone() {
      return new SuccessfulAuthenticationReply(this);
    }

    /// <summary>Field number for the "appPasswordAccountId" field.</summary>
    public const int AppPasswordAccountIdFieldNumber = 1;
    private long appPasswordAccountId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long AppPasswordAccountId {
      get { return appPasswordAccountId_; }
      set {
        appPasswordAccountId_ = value;
      }
    }

    /// <summary>Field number for the "appPasswordAccountEmail" field.</summary>
    public const int AppPasswordAccountEmailFieldNumber = 2;
    /// <summary>
    /// Starts as the empty string, not null, so the Length checks below never meet null.
    /// </summary>
    private string appPasswordAccountEmail_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AppPasswordAccountEmail {
      get { return appPasswordAccountEmail_; }
      set {
        // Rejects null with an ArgumentNullException, which keeps the non-null rule that size,
        // write and hash code rely on.
        appPasswordAccountEmail_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "accountDto" field.</summary>
    public const int AccountDtoFieldNumber = 3;
    /// <summary>
    /// Null means the field is absent; unlike the scalars, an empty AccountDetails still counts as
    /// present and is written.
    /// </summary>
    private global::Access.Client.Shared.AccountDetails accountDto_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Access.Client.Shared.AccountDetails AccountDto {
      get { return accountDto_; }
      set {
        // There is no null check here, so assigning null removes the submessage.
        accountDto_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SuccessfulAuthenticationReply);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SuccessfulAuthenticationReply other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (AppPasswordAccountId != other.AppPasswordAccountId) return false;
      // The string operator compares ordinally, so an email differing only in letter case counts
      // as a different value.
      if (AppPasswordAccountEmail != other.AppPasswordAccountEmail) return false;
      if (!object.Equals(AccountDto, other.AccountDto)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Default values are skipped, so a fresh instance hashes to 1, and setting a field back to
      // its default restores that hash.
      if (AppPasswordAccountId != 0L) hash ^= AppPasswordAccountId.GetHashCode();
      if (AppPasswordAccountEmail.Length != 0) hash ^= AppPasswordAccountEmail.GetHashCode();
      if (accountDto_ != null) hash ^= AccountDto.GetHashCode();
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
      if (AppPasswordAccountId != 0L) {
        // Tag 8 is field 1 with varint wire type 0: (1 << 3) | 0.
        output.WriteRawTag(8);
        output.WriteInt64(AppPasswordAccountId);
      }
      if (AppPasswordAccountEmail.Length != 0) {
        // Tag 18 is field 2, length-delimited: (2 << 3) | 2.
        output.WriteRawTag(18);
        output.WriteString(AppPasswordAccountEmail);
      }
      if (accountDto_ != null) {
        // Tag 26 is field 3, length-delimited: (3 << 3) | 2. It is written whenever the submessage
        // is non-null, even when that submessage is empty.
        output.WriteRawTag(26);
        output.WriteMessage(AccountDto);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (AppPasswordAccountId != 0L) {
        // Example: id 300 is a 2-byte varint, so it takes 1 + 2 = 3 bytes; a negative id always
        // takes a 10-byte varint, giving 11.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(AppPasswordAccountId);
      }
      if (AppPasswordAccountEmail.Length != 0) {
        // ComputeStringSize counts the length prefix and the UTF-8 bytes, so ab gives 1 + (1 + 2)
        // = 4 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AppPasswordAccountEmail);
      }
      if (accountDto_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AccountDto);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SuccessfulAuthenticationReply other) {
      if (other == null) {
        return;
      }
      // Merging cannot reset a field to its default: a zero id or an empty email in other leaves
      // this message's value as it is.
      if (other.AppPasswordAccountId != 0L) {
        AppPasswordAccountId = other.AppPasswordAccountId;
      }
      if (other.AppPasswordAccountEmail.Length != 0) {
        AppPasswordAccountEmail = other.AppPasswordAccountEmail;
      }
      // The submessage is merged field by field into any existing one rather than replaced.
      if (other.accountDto_ != null) {
        if (accountDto_ == null) {
          AccountDto = new global::Access.Client.Shared.AccountDetails();
        }
        AccountDto.MergeFrom(other.AccountDto);
      }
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
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Tags not listed below, including known field numbers sent with a different wire
            // type, go to the unknown-field set.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Each occurrence of a scalar field overwrites the previous one, so the last value on
            // the wire wins.
            AppPasswordAccountId = input.ReadInt64();
            break;
          }
          case 18: {
            AppPasswordAccountEmail = input.ReadString();
            break;
          }
          case 26: {
            // A repeated field 3 is read into the same AccountDetails instance, so its occurrences
            // merge instead of replacing one another.
            if (accountDto_ == null) {
              AccountDto = new global::Access.Client.Shared.AccountDetails();
            }
            input.ReadMessage(AccountDto);
            break;
          }
        }
      }
    }
  }
}
