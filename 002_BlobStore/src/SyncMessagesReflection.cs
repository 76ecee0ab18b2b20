#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using prr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
/// <summary>Holder for reflection information generated from proto/sync_messages.proto</summary>
public static partial class SyncMessagesReflection {

  #region Descriptor
  /// <summary>
  /// Reading this property first runs the static constructor, so a successful read returns the
  /// built descriptor rather than null.
  /// </summary>
  public static prr::FileDescriptor Descriptor {
    get { return descriptor; }
  }
  /// <summary>
  /// Set in the static constructor and afterwards only read through Descriptor.
  /// </summary>
  private static prr::FileDescriptor descriptor;

  /// <summary>
  /// The runtime runs this once for the type, before any static member is first used, so the
  /// decoding and binding cost is paid on first touch. If decoding or binding throws, the type
  /// stays unusable, and later accesses raise TypeInitializationException.
  /// </summary>
  static SyncMessagesReflection() {
    // The payload is split into string pieces and joined before decoding. The resulting bytes are
    // the serialized file descriptor that FromGeneratedCode parses, so changing any character can
    // corrupt the descriptor and break type initialization.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "Chlwcm90by9zeW5jX21lc3NhZ2VzLnByb3RvIuACCgpTeW5jU291cmNlEiQK",
          "CGluaXRpYXRlGAEgASgLMhAuSW5pdGlhdGVSZXF1ZXN0SAASPQoVY2hlY2tf",
          "Y2h1bmtfZXhpc3RlbmNlGAIgASgLMhwuQ2hlY2tDaHVua0V4aXN0ZW5jZVJl",
          "c3BvbnNlSAASMQoPdHJhbnNmZXJfY2h1bmtzGAMgASgLMhYuVHJhbnNmZXJD",
          "aHVua1Jlc3BvbnNlSAASLwoSaW5pdGlhdGVfcmVmX2NvdW50GAQgASgLMhEu",
          "UmVmQ291bnRSZXNwb25zZUgAEisKDHNldF90b3BfaGFzaBgFIAEoCzITLlNl",
          "dFRvcEhhc2hSZXNwb25zZUgAEiYKDWRvbmVfcmVzcG9uc2UYBiABKAsyDS5E",
          "b25lUmVzcG9uc2VIABIpCg9yZWZfY291bnRfcmVwbHkYZCABKAsyDi5SZWZD",
          "b3VudFJlcGx5SABCCQoHbWVzc2FnZSLSAgoPU3luY0Rlc3RpbmF0aW9uEiUK",
          "CGluaXRpYXRlGAEgASgLMhEuSW5pdGlhdGVSZXNwb25zZUgAEioKCHByb2dy",
          "ZXNzGAIgASgLMhYuU3luY09wZXJhdGlvblByb2dyZXNzSAASPAoVY2hlY2tf",
          "Y2h1bmtfZXhpc3RlbmNlGAMgASgLMhsuQ2hlY2tDaHVua0V4aXN0ZW5jZVJl",
          "cXVlc3RIABIwCg90cmFuc2Zlcl9jaHVua3MYBCABKAsyFS5UcmFuc2ZlckNo",
          "dW5rUmVxdWVzdEgAEi4KEmluaXRpYXRlX3JlZl9jb3VudBgFIAEoCzIQLlJl",
          "ZkNvdW50UmVxdWVzdEgAEioKDHNldF90b3BfaGFzaBgGIAEoCzISLlNldFRv",
          "cEhhc2hSZXF1ZXN0SAASFQoEZG9uZRgHIAEoCzIFLkRvbmVIAEIJCgdtZXNz",
          "YWdlIngKFFN5bmNPcGVyYXRpb25TdWNjZXNzEhMKC3RvdGFsX2J5dGVzGAEg",
          "ASgDEhkKEWJ5dGVzX3RyYW5zZmVycmVkGAIgASgDEhQKDHRvdGFsX2NodW5r",
          "cxgDIAEoBRIaChJjaHVua3NfdHJhbnNmZXJyZWQYBCABKAUiLQoUU3luY09w",
          "ZXJhdGlvbkZhaWx1cmUSFQoNZXJyb3JfbWVzc2FnZRgBIAEoCSJHChVTeW5j",
          "T3BlcmF0aW9uUHJvZ3Jlc3MSEwoLdG90YWxfYnl0ZXMYASABKAMSGQoRYnl0",
          "ZXNfdHJhbnNmZXJyZWQYAiABKAMiPAoPSW5pdGlhdGVSZXF1ZXN0EhUKDWJs",
          "b2Jfc3RvcmVfaWQYASABKAkSEgoKZm9yY2VfcHVsbBgCIAEoCCI3ChBJbml0",
          "aWF0ZVJlc3BvbnNlEhAKCHRvcF9oYXNoGAEgASgJEhEKCXRvcF9sZXZlbBgC",
          "IAEoBSIsChpDaGVja0NodW5rRXhpc3RlbmNlUmVxdWVzdBIOCgZoYXNoZXMY",
          "ASADKAkiLQobQ2hlY2tDaHVua0V4aXN0ZW5jZVJlc3BvbnNlEg4KBmhhc2hl",
          "cxgBIAMoCSI5ChRUcmFuc2ZlckNodW5rUmVxdWVzdBIhCgVpdGVtcxgBIAMo",
          "CzISLlRyYW5zZmVyQ2h1bmtJdGVtIkIKEVRyYW5zZmVyQ2h1bmtJdGVtEgsK",
          "A2tleRgBIAEoCRIMCgRkYXRhGAIgASgMEhIKCnJhd19sZW5ndGgYAyABKAUi",
          "FwoVVHJhbnNmZXJDaHVua1Jlc3BvbnNlIjYKD1JlZkNvdW50UmVxdWVzdBIQ",
          "Cgh0b3BfaGFzaBgBIAEoCRIRCgl0b3BfbGV2ZWwYAiABKAUiEgoQUmVmQ291",
          "bnRSZXNwb25zZSImCg1SZWZDb3VudFJlcGx5EhUKDWlzX2tlZXBfYWxpdmUY",
          "ASABKAgiVgoRU2V0VG9wSGFzaFJlcXVlc3QSCwoDS2V5GAEgASgJEg0KBWxl",
          "dmVsGAIgASgFEhUKDWJsb2Jfc3RvcmVfaWQYAyABKAkSDgoGbGVuZ3RoGAQg",
          "ASgDIhQKElNldFRvcEhhc2hSZXNwb25zZSJoCgREb25lEhQKDHRvdGFsX2No",
          "dW5rcxgBIAEoBRIaChJjaHVua3NfdHJhbnNmZXJyZWQYAiABKAUSEwoLdG90",
          "YWxfYnl0ZXMYAyABKAMSGQoRYnl0ZXNfdHJhbnNmZXJyZWQYBCABKAMiDgoM",
          "RG9uZVJlc3BvbnNlYgZwcm90bzM="));
    // The empty FileDescriptor array means this descriptor depends on no other proto files. The
    // outer type info passes null for top-level enums and extensions and lists one entry per
    // message, matched to the descriptor's messages by position, so this order must follow the
    // declaration order. In each entry, the first string array names the CLR property for each
    // field in field order. The second names oneofs, so SyncSource and SyncDestination each expose
    // a Message oneof over their listed cases. A null field list, as on DoneResponse, marks a
    // message with no fields.
    descriptor = prr::FileDescriptor.FromGeneratedCode(descriptorData,
        new prr::FileDescriptor[] { },
        new prr::GeneratedClrTypeInfo(null, null, new prr::GeneratedClrTypeInfo[] {
          new prr::GeneratedClrTypeInfo(typeof(global::SyncSource), global::SyncSource.Parser, new[]{ "Initiate", "CheckChunkExistence", "TransferChunks", "InitiateRefCount", "SetTopHash", "DoneResponse", "RefCountReply" }, new[]{ "Message" }, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::SyncDestination), global::SyncDestination.Parser, new[]{ "Initiate", "Progress", "CheckChunkExistence", "TransferChunks", "InitiateRefCount", "SetTopHash", "Done" }, new[]{ "Message" }, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::SyncOperationSuccess), global::SyncOperationSuccess.Parser, new[]{ "TotalBytes", "BytesTransferred", "TotalChunks", "ChunksTransferred" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::SyncOperationFailure), global::SyncOperationFailure.Parser, new[]{ "ErrorMessage" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::SyncOperationProgress), global::SyncOperationProgress.Parser, new[]{ "TotalBytes", "BytesTransferred" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::InitiateRequest), global::InitiateRequest.Parser, new[]{ "BlobStoreId", "ForcePull" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::InitiateResponse), global::InitiateResponse.Parser, new[]{ "TopHash", "TopLevel" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::CheckChunkExistenceRequest), global::CheckChunkExistenceRequest.Parser, new[]{ "Hashes" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::CheckChunkExistenceResponse), global::CheckChunkExistenceResponse.Parser, new[]{ "Hashes" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::TransferChunkRequest), global::TransferChunkRequest.Parser, new[]{ "Items" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::TransferChunkItem), global::TransferChunkItem.Parser, new[]{ "Key", "Data", "RawLength" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::TransferChunkResponse), global::TransferChunkResponse.Parser, null, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::RefCountRequest), global::RefCountRequest.Parser, new[]{ "TopHash", "TopLevel" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::RefCountResponse), global::RefCountResponse.Parser, null, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::RefCountReply), global::RefCountReply.Parser, new[]{ "IsKeepAlive" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::SetTopHashRequest), global::SetTopHashRequest.Parser, new[]{ "Key", "Level", "BlobStoreId", "Length" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::SetTopHashResponse), global::SetTopHashResponse.Parser, null, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::Done), global::Done.Parser, new[]{ "TotalChunks", "ChunksTransferred", "TotalBytes", "BytesTransferred" }, null, null, null, null),
          new prr::GeneratedClrTypeInfo(typeof(global::DoneResponse), global::DoneResponse.Parser, null, null, null, null, null)
        }));
  }
  #endregion
}
#endregion Designer generated code
