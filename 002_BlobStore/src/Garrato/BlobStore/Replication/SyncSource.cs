/*
 * Defines SyncSource, a Protocol Buffers message whose body is a oneof named message that holds
 * one of seven sub-messages or nothing. Every member is stored in the single field message_, and
 * messageCase_ records which member is active. Each typed property checks messageCase_ before
 * casting, so only the active member is ever visible. Serialization goes through the protobuf
 * runtime: WriteTo and MergeFrom(CodedInputStream) hand off to InternalWriteTo and
 * InternalMergeFrom. CalculateSize must agree byte for byte with what InternalWriteTo emits.
 * Unrecognised wire fields are kept in _unknownFields and written back out, so they survive a read
 * and write round trip.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Garrato.BlobStore.Replication;

/// <summary>
/// The debugger shows instances through ToString, which renders the message as diagnostic JSON.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class SyncSource : pb::IMessage<SyncSource>
    , pb::IBufferMessage
{
    /// <summary>
    /// One parser shared by all callers; its factory lambda hands each parse a fresh empty
    /// SyncSource to fill.
    /// </summary>
    private static readonly pb::MessageParser<SyncSource> _parser = new pb::MessageParser<SyncSource>(() => new SyncSource());
    /// <summary>
    /// Holds wire fields whose tags match no known member. It stays null until such a field is
    /// read, so every use below either checks for null or passes it to an UnknownFieldSet helper.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SyncSource> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Finds the schema by position: index 0 is the first message type in the file descriptor
      // exposed by SyncMessagesReflection, so reordering messages in that schema changes what this
      // returns.
      get { return global::Garrato.BlobStore.Replication.SyncMessagesReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // The interface member returns the same static descriptor, so code that only holds an
      // IMessage sees identical schema data.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SyncSource() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SyncSource(SyncSource other) : this() {
      // Deep copy of the active member only. Assigning through its property also sets messageCase_
      // in the copy. When the source case is None, nothing is assigned and the copy stays empty.
      switch (other.MessageCase) {
        case MessageOneofCase.Initiate:
          Initiate = other.Initiate.Clone();
          break;
        case MessageOneofCase.CheckChunkExistence:
          CheckChunkExistence = other.CheckChunkExistence.Clone();
          break;
        case MessageOneofCase.TransferChunks:
          TransferChunks = other.TransferChunks.Clone();
          break;
        case MessageOneofCase.InitiateRefCount:
          InitiateRefCount = other.InitiateRefCount.Clone();
          break;
        case MessageOneofCase.SetTopHash:
          SetTopHash = other.SetTopHash.Clone();
          break;
        case MessageOneofCase.DoneResponse:
          DoneResponse = other.DoneResponse.Clone();
          break;
        case MessageOneofCase.RefCountReply:
          RefCountReply = other.RefCountReply.Clone();
          break;
      }

      // Unknown fields are copied as well, so a clone serializes to the same bytes as its source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SyncSource Clone() {
      // Returns an independent deep copy built by the copy constructor above.
      return new SyncSource(this);
    }

    /// <summary>Field number for the "initiate" field.</summary>
    public const int InitiateFieldNumber = 1;
    /// <summary>Field number for the "checkChunkExistence" field.</summary>
    public const int CheckChunkExistenceFieldNumber = 2;
    /// <summary>Field number for the "transferChunks" field.</summary>
    public const int TransferChunksFieldNumber = 3;
    /// <summary>Field number for the "initiateRefCount" field.</summary>
    public const int InitiateRefCountFieldNumber = 4;
    /// <summary>Field number for the "setTopHash" field.</summary>
    public const int SetTopHashFieldNumber = 5;
    /// <summary>Field number for the "done_response" field.</summary>
    public const int DoneResponseFieldNumber = 6;
    /// <summary>Field number for the "refCountReply" field.</summary>
    public const int RefCountReplyFieldNumber = 100;

    /// <summary>
    /// Shared storage for all seven oneof members. Its runtime type always matches messageCase_,
    /// because every setter writes both fields together.
    /// </summary>
    private object message_;
    /// <summary>Enum of possible cases for the "message" oneof.</summary>
    public enum MessageOneofCase {
      None = 0,
      Initiate = 1,
      CheckChunkExistence = 2,
      TransferChunks = 3,
      InitiateRefCount = 4,
      SetTopHash = 5,
      DoneResponse = 6,
      /// <summary>
      /// Each enum value equals its member's field number, which is why this one is 100 and not 7;
      /// the wire tags in InternalWriteTo, CalculateSize and InternalMergeFrom derive from these
      /// numbers.
      /// </summary>
      RefCountReply = 100,
    }
    /// <summary>
    /// A new message starts with no active member, so every typed getter returns null until a
    /// setter or merge runs.
    /// </summary>
    private MessageOneofCase messageCase_ = MessageOneofCase.None;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public InitiateRequest Initiate {
      // Returns null whenever another member, or none, is active, even though message_ may hold
      // some other object.
      get { return messageCase_ == MessageOneofCase.Initiate ? (InitiateRequest) message_ : null; }
      set {
        message_ = value;
        // Assigning null resets the case to None. Assigning a value makes Initiate active and
        // discards whatever member was held before, since all members share message_.
        messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.Initiate;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CheckChunkExistenceResponse CheckChunkExistence {
      get { return messageCase_ == MessageOneofCase.CheckChunkExistence ? (CheckChunkExistenceResponse) message_ : null; }
      set {
        message_ = value;
        messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.CheckChunkExistence;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TransferChunkResponse TransferChunks {
      get { return messageCase_ == MessageOneofCase.TransferChunks ? (TransferChunkResponse) message_ : null; }
      set {
        message_ = value;
        messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.TransferChunks;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RefCountResponse InitiateRefCount {
      get { return messageCase_ == MessageOneofCase.InitiateRefCount ? (RefCountResponse) message_ : null; }
      set {
        message_ = value;
        messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.InitiateRefCount;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SetTopHashResponse SetTopHash {
      get { return messageCase_ == MessageOneofCase.SetTopHash ? (SetTopHashResponse) message_ : null; }
      set {
        message_ = value;
        messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.SetTopHash;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DoneResponse DoneResponse {
      get { return messageCase_ == MessageOneofCase.DoneResponse ? (DoneResponse) message_ : null; }
      set {
        message_ = value;
        messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.DoneResponse;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RefCountReply RefCountReply {
      // Follows the same rules as the other members; the case value is 100, matching the field
      // number.
      get { return messageCase_ == MessageOneofCase.RefCountReply ? (RefCountReply) message_ : null; }
      set {
        message_ = value;
        messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.RefCountReply;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MessageOneofCase MessageCase {
      // The only reliable way to tell which member is active; checking the getters one by one
      // gives the same answer but costs more.
      get { return messageCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearMessage() {
      // Resetting both fields leaves the message as it was after construction, apart from any
      // unknown fields, which are kept.
      messageCase_ = MessageOneofCase.None;
      message_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as-cast turns a non-SyncSource argument into null, and the typed overload returns
      // false for null.
      return Equals(other as SyncSource);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SyncSource other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Inactive members read as null on both sides, so these checks pass for them and compare
      // only the active sub-messages, by value. Unknown fields must also be equal for the two
      // messages to match.
      if (!object.Equals(Initiate, other.Initiate)) return false;
      if (!object.Equals(CheckChunkExistence, other.CheckChunkExistence)) return false;
      if (!object.Equals(TransferChunks, other.TransferChunks)) return false;
      if (!object.Equals(InitiateRefCount, other.InitiateRefCount)) return false;
      if (!object.Equals(SetTopHash, other.SetTopHash)) return false;
      if (!object.Equals(DoneResponse, other.DoneResponse)) return false;
      if (!object.Equals(RefCountReply, other.RefCountReply)) return false;
      if (MessageCase != other.MessageCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only the active member's hash is mixed in, so stale data can never affect the result.
      if (messageCase_ == MessageOneofCase.Initiate) hash ^= Initiate.GetHashCode();
      if (messageCase_ == MessageOneofCase.CheckChunkExistence) hash ^= CheckChunkExistence.GetHashCode();
      if (messageCase_ == MessageOneofCase.TransferChunks) hash ^= TransferChunks.GetHashCode();
      if (messageCase_ == MessageOneofCase.InitiateRefCount) hash ^= InitiateRefCount.GetHashCode();
      if (messageCase_ == MessageOneofCase.SetTopHash) hash ^= SetTopHash.GetHashCode();
      if (messageCase_ == MessageOneofCase.DoneResponse) hash ^= DoneResponse.GetHashCode();
      if (messageCase_ == MessageOneofCase.RefCountReply) hash ^= RefCountReply.GetHashCode();
      // The case number is mixed in as well. An empty message hashes to 1 ^ 0 = 1, plus any
      // unknown fields.
      hash ^= (int) messageCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text for diagnostics, not a wire encoding.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // The runtime routes this call back into InternalWriteTo below through the IBufferMessage
      // interface.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // At most one of these blocks runs, because each checks a different value of messageCase_.
      if (messageCase_ == MessageOneofCase.Initiate) {
        // A tag is the field number shifted left three bits, ORed with wire type 2
        // (length-delimited): 1<<3|2 = 10. Fields 2 to 6 likewise give 18, 26, 34, 42 and 50.
        output.WriteRawTag(10);
        output.WriteMessage(Initiate);
      }
      if (messageCase_ == MessageOneofCase.CheckChunkExistence) {
        output.WriteRawTag(18);
        output.WriteMessage(CheckChunkExistence);
      }
      if (messageCase_ == MessageOneofCase.TransferChunks) {
        output.WriteRawTag(26);
        output.WriteMessage(TransferChunks);
      }
      if (messageCase_ == MessageOneofCase.InitiateRefCount) {
        output.WriteRawTag(34);
        output.WriteMessage(InitiateRefCount);
      }
      if (messageCase_ == MessageOneofCase.SetTopHash) {
        output.WriteRawTag(42);
        output.WriteMessage(SetTopHash);
      }
      if (messageCase_ == MessageOneofCase.DoneResponse) {
        output.WriteRawTag(50);
        output.WriteMessage(DoneResponse);
      }
      if (messageCase_ == MessageOneofCase.RefCountReply) {
        // Field 100 needs a two-byte varint tag. 100<<3|2 = 802. Its low seven bits are 34, and
        // adding the continuation bit 128 gives 162. The remaining 802>>7 = 6 is the second byte.
        output.WriteRawTag(162, 6);
        output.WriteMessage(RefCountReply);
      }
      // Unknown fields are written after the known member, so fields read from a peer are sent
      // back unchanged.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must equal the number of bytes InternalWriteTo writes, because the runtime relies on this
      // figure for length prefixes and buffer sizes.
      int size = 0;
      if (messageCase_ == MessageOneofCase.Initiate) {
        // 1 is the single tag byte for fields 1 to 6. ComputeMessageSize covers the sub-message's
        // length prefix plus its body.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Initiate);
      }
      if (messageCase_ == MessageOneofCase.CheckChunkExistence) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CheckChunkExistence);
      }
      if (messageCase_ == MessageOneofCase.TransferChunks) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(TransferChunks);
      }
      if (messageCase_ == MessageOneofCase.InitiateRefCount) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(InitiateRefCount);
      }
      if (messageCase_ == MessageOneofCase.SetTopHash) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SetTopHash);
      }
      if (messageCase_ == MessageOneofCase.DoneResponse) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DoneResponse);
      }
      if (messageCase_ == MessageOneofCase.RefCountReply) {
        // 2 covers the two tag bytes 162 and 6 that field 100 needs.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RefCountReply);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SyncSource other) {
      // A null source is ignored, leaving this message unchanged.
      if (other == null) {
        return;
      }
      switch (other.MessageCase) {
        case MessageOneofCase.Initiate:
          // If this message holds a different member, the getter returns null, so a new instance
          // is assigned and replaces it. For example, if this holds Initiate and other holds
          // SetTopHash, the result holds only a copy of SetTopHash. If both hold the same member,
          // its fields are merged in place.
          if (Initiate == null) {
            Initiate = new InitiateRequest();
          }
          Initiate.MergeFrom(other.Initiate);
          break;
        case MessageOneofCase.CheckChunkExistence:
          if (CheckChunkExistence == null) {
            CheckChunkExistence = new CheckChunkExistenceResponse();
          }
          CheckChunkExistence.MergeFrom(other.CheckChunkExistence);
          break;
        case MessageOneofCase.TransferChunks:
          if (TransferChunks == null) {
            TransferChunks = new TransferChunkResponse();
          }
          TransferChunks.MergeFrom(other.TransferChunks);
          break;
        case MessageOneofCase.InitiateRefCount:
          if (InitiateRefCount == null) {
            InitiateRefCount = new RefCountResponse();
          }
          InitiateRefCount.MergeFrom(other.InitiateRefCount);
          break;
        case MessageOneofCase.SetTopHash:
          if (SetTopHash == null) {
            SetTopHash = new SetTopHashResponse();
          }
          SetTopHash.MergeFrom(other.SetTopHash);
          break;
        case MessageOneofCase.DoneResponse:
          if (DoneResponse == null) {
            DoneResponse = new DoneResponse();
          }
          DoneResponse.MergeFrom(other.DoneResponse);
          break;
        case MessageOneofCase.RefCountReply:
          if (RefCountReply == null) {
            RefCountReply = new RefCountReply();
          }
          RefCountReply.MergeFrom(other.RefCountReply);
          break;
      }

      // Unknown fields from both messages are combined; this is not a replacement.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The runtime drives parsing through InternalMergeFrom below.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group, so it closes the enclosing group and ends parsing
        // of this message.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        // Tags are split into ranges to keep each switch small. Up to 26 covers fields 1 to 3, up
        // to 42 covers fields 4 and 5, and the rest covers fields 6 and 100. A tag inside a range
        // that matches no case, such as 8 (field 1 as a varint), goes to default.
        if (tag <= 26) {
          switch(tag) {
            default: {
              // An unmatched tag is read with its value and kept in _unknownFields, so it is not
              // lost.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            }
            case 10: {
              // If Initiate is already active, its current content is copied in first. A repeated
              // occurrence of field 1 on the wire is then merged with it; it does not replace it.
              InitiateRequest subBuilder = new InitiateRequest();
              if (messageCase_ == MessageOneofCase.Initiate) {
                subBuilder.MergeFrom(Initiate);
              }
              input.ReadMessage(subBuilder);
              // Assigning through the property makes Initiate the active case and drops any other
              // member read earlier, so the last oneof field on the wire wins.
              Initiate = subBuilder;
              break;
            }
            case 18: {
              CheckChunkExistenceResponse subBuilder = new CheckChunkExistenceResponse();
              if (messageCase_ == MessageOneofCase.CheckChunkExistence) {
                subBuilder.MergeFrom(CheckChunkExistence);
              }
              input.ReadMessage(subBuilder);
              CheckChunkExistence = subBuilder;
              break;
            }
            case 26: {
              TransferChunkResponse subBuilder = new TransferChunkResponse();
              if (messageCase_ == MessageOneofCase.TransferChunks) {
                subBuilder.MergeFrom(TransferChunks);
              }
              input.ReadMessage(subBuilder);
              TransferChunks = subBuilder;
              break;
            }
          }
          // Skips the later range checks once a tag at or below 26 has been handled.
          continue;
        }
        if (tag <= 42) {
          switch(tag) {
            default: {
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            }
            case 34: {
              RefCountResponse subBuilder = new RefCountResponse();
              if (messageCase_ == MessageOneofCase.InitiateRefCount) {
                subBuilder.MergeFrom(InitiateRefCount);
              }
              input.ReadMessage(subBuilder);
              InitiateRefCount = subBuilder;
              break;
            }
            case 42: {
              SetTopHashResponse subBuilder = new SetTopHashResponse();
              if (messageCase_ == MessageOneofCase.SetTopHash) {
                subBuilder.MergeFrom(SetTopHash);
              }
              input.ReadMessage(subBuilder);
              SetTopHash = subBuilder;
              break;
            }
          }
          // Moves on to the next tag after fields 4 and 5, so their tags never reach the final
          // switch.
          continue;
        }
        switch(tag) {
          default: {
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          }
          case 50: {
            DoneResponse subBuilder = new DoneResponse();
            if (messageCase_ == MessageOneofCase.DoneResponse) {
              subBuilder.MergeFrom(DoneResponse);
            }
            input.ReadMessage(subBuilder);
            DoneResponse = subBuilder;
            break;
          }
          // 802 is the decoded value of the two-byte tag for field 100, the same value written as
          // bytes 162 and 6 above.
          case 802: {
            RefCountReply subBuilder = new RefCountReply();
            if (messageCase_ == MessageOneofCase.RefCountReply) {
              subBuilder.MergeFrom(RefCountReply);
            }
            input.ReadMessage(subBuilder);
            // As with the other members, a RefCountReply read from the wire replaces any other
            // active member.
            RefCountReply = subBuilder;
            break;
          }
        }
      }
    }
}
