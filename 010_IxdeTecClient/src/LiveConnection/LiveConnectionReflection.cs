#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace IxdeTec.Client.LiveConnection {

  /// <summary>Holder for reflection information generated from Protos/LiveConnection.proto</summary>
  public static class LiveConnectionReflection {
    #region Descriptor

    /// <summary>
    /// Set exactly once, by the static constructor, and nothing else in the class writes to it. The
    /// CLR runs that constructor before any static member is used, so a reader never sees it unset.
    /// If the constructor throws, for example on a corrupt descriptor or a missing dependency,
    /// every later use of the class throws TypeInitializationException rather than returning null.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Entry point for reflection over the schema: message, field and enum descriptors for
    /// IcmSyncState, TransferDirection and TransferKind are all reached from this object.
    /// Descriptor.MessageTypes and Descriptor.EnumTypes list the messages and enums in declaration
    /// order, the same order the binding arrays in the static constructor follow. The first read
    /// triggers the decode and build, so the first caller pays that cost once, and later reads
    /// return the cached instance.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // No lock is needed here, because the CLR makes the type initializer complete on one thread
      // before any other thread can read the field.
      get { return descriptor; }
    }

    /// <summary>
    /// The two steps must run in this order: the Base64 text is decoded to bytes first, then
    /// FromGeneratedCode parses and binds them, and the field is assigned only after both succeed.
    /// In the bindings, the second name list gives each message's oneofs. ClientRequest,
    /// ServerReply, UpdateConnectionState, UpdateTransmissionState and TransmissionState each
    /// expose one named Data, so each message holds at most one of that oneof's fields at a time.
    /// TransferProgress lists BytesPerSecond and SecondsLeft there, the synthetic oneofs protobuf
    /// uses for proto3 optional fields. These let those two fields report whether they were set,
    /// not just their zero default.
    /// </summary>
    static LiveConnectionReflection() {
      // The chunks are one Base64 text split for line length and joined back by string.Concat
      // before decoding, so they stay valid only as a whole, and the trailing padding belongs to
      // the full text. Changing, dropping or reordering any chunk gives a FormatException here or
      // a descriptor parse failure in the next step. Any schema change has to come in as a new
      // full text together with matching edits to the binding arrays below, because the two must
      // describe the same messages in the same order.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChtQcm90b3MvTGl2ZUNvbm5lY3Rpb24ucHJvdG8SJUNvbm5lY3Rpb25TdWl0",
            "ZS5DbGllbnQuTGl2ZUNvbm5lY3Rpb24aH2dvb2dsZS9wcm90b2J1Zi90aW1l",
            "c3RhbXAucHJvdG8i/QUKDUNsaWVudFJlcXVlc3QSXwoTaW5pdGlhdGVfY29u",
            "bmVjdGlvbhgBIAEoCzJALkNvbm5lY3Rpb25TdWl0ZS5DbGllbnQuTGl2ZUNv",
            "bm5lY3Rpb24uSW5pdGlhdGVDb25uZWN0aW9uUmVxdWVzdEgAElgKDmNvbmZp",
            "cm1fdXBsb2FkGAIgASgLMj4uQ29ubmVjdGlvblN1aXRlLkNsaWVudC5MaXZl",
            "Q29ubmVjdGlvbi5Db25maXJtU3VjY2Vzc2Z1bFVwbG9hZEgAEl8KF3VwZGF0",
            "ZV9jb25uZWN0aW9uX3N0YXRlGAMgASgLMjwuQ29ubmVjdGlvblN1aXRlLkNs",
            "aWVudC5MaXZlQ29ubmVjdGlvbi5VcGRhdGVDb25uZWN0aW9uU3RhdGVIABJj",
            "Chl1cGRhdGVfdHJhbnNtaXNzaW9uX3N0YXRlGAQgASgLMj4uQ29ubmVjdGlv",
            "blN1aXRlLkNsaWVudC5MaXZlQ29ubmVjdGlvbi5VcGRhdGVUcmFuc21pc3Np",
            "b25TdGF0ZUgAEmcKHG5vdGlmeV91cGxvYWRfZmlsZV9ub3RfZm91bmQYBSAB",
            "KAsyPy5Db25uZWN0aW9uU3VpdGUuQ2xpZW50LkxpdmVDb25uZWN0aW9uLk5v",
            "dGlmeVVwbG9hZEZpbGVOb3RGb3VuZEgAElMKEWljbV9hY3Rpdml0eV9wYWdl",
            "GAcgASgLMjYuQ29ubmVjdGlvblN1aXRlLkNsaWVudC5MaXZlQ29ubmVjdGlv",
            "bi5JY21BY3Rpdml0eVBhZ2VIABJdChZjb25uZWN0aW9uX3Rlc3RfcmVzdWx0",
            "GAkgASgLMjsuQ29ubmVjdGlvblN1aXRlLkNsaWVudC5MaXZlQ29ubmVjdGlv",
            "bi5Db25uZWN0aW9uVGVzdFJlc3VsdEgAEkYKCmljbV9zdGF0dXMYCiABKAsy",
            "MC5Db25uZWN0aW9uU3VpdGUuQ2xpZW50LkxpdmVDb25uZWN0aW9uLkljbVN0",
            "YXR1c0gAQgYKBGRhdGEiGwoZSW5pdGlhdGVDb25uZWN0aW9uUmVxdWVzdCIq",
            "ChdDb25maXJtU3VjY2Vzc2Z1bFVwbG9hZBIPCgdmaWxlX2lkGAEgASgDIr8B",
            "ChVVcGRhdGVDb25uZWN0aW9uU3RhdGUSUwoLZXN0YWJsaXNoZWQYASABKAsy",
            "PC5Db25uZWN0aW9uU3VpdGUuQ2xpZW50LkxpdmVDb25uZWN0aW9uLkNvbm5l",
            "Y3Rpb25Fc3RhYmxpc2hlZEgAEkkKBmNsb3NlZBgCIAEoCzI3LkNvbm5lY3Rp",
            "b25TdWl0ZS5DbGllbnQuTGl2ZUNvbm5lY3Rpb24uQ29ubmVjdGlvbkNsb3Nl",
            "ZEgAQgYKBGRhdGEiuwEKF1VwZGF0ZVRyYW5zbWlzc2lvblN0YXRlEkoKBnVw",
            "bG9hZBgBIAEoCzI4LkNvbm5lY3Rpb25TdWl0ZS5DbGllbnQuTGl2ZUNvbm5l",
            "Y3Rpb24uVHJhbnNtaXNzaW9uU3RhdGVIABJMCghkb3dubG9hZBgCIAEoCzI4",
            "LkNvbm5lY3Rpb25TdWl0ZS5DbGllbnQuTGl2ZUNvbm5lY3Rpb24uVHJhbnNt",
            "aXNzaW9uU3RhdGVIAEIGCgRkYXRhIr0BChFUcmFuc21pc3Npb25TdGF0ZRJN",
            "CgdzdGFydGVkGAEgASgLMjouQ29ubmVjdGlvblN1aXRlLkNsaWVudC5MaXZl",
            "Q29ubmVjdGlvbi5UcmFuc21pc3Npb25TdGFydGVkSAASUQoJY29tcGxldGVk",
            "GAIgASgLMjwuQ29ubmVjdGlvblN1aXRlLkNsaWVudC5MaXZlQ29ubmVjdGlv",
            "bi5UcmFuc21pc3Npb25Db21wbGV0ZWRIAEIGCgRkYXRhIhcKFUNvbm5lY3Rp",
            "b25Fc3RhYmxpc2hlZCISChBDb25uZWN0aW9uQ2xvc2VkIhUKE1RyYW5zbWlz",
            "c2lvblN0YXJ0ZWQiFwoVVHJhbnNtaXNzaW9uQ29tcGxldGVkIisKGE5vdGlm",
            "eVVwbG9hZEZpbGVOb3RGb3VuZBIPCgdmaWxlX2lkGAEgASgDIs0BCglJY21T",
            "dGF0dXMSMQoNbGFzdF9jaGVja19hdBgBIAEoCzIaLmdvb2dsZS5wcm90b2J1",
            "Zi5UaW1lc3RhbXASSgoJdHJhbnNmZXJzGAMgAygLMjcuQ29ubmVjdGlvblN1",
            "aXRlLkNsaWVudC5MaXZlQ29ubmVjdGlvbi5UcmFuc2ZlclByb2dyZXNzEkEK",
            "CWxhc3Rfc3luYxgEIAEoCzIuLkNvbm5lY3Rpb25TdWl0ZS5DbGllbnQuTGl2",
            "ZUNvbm5lY3Rpb24uSWNtU3luYyLiAgoQVHJhbnNmZXJQcm9ncmVzcxITCgt0",
            "cmFuc2Zlcl9pZBgBIAEoCRJLCglkaXJlY3Rpb24YAiABKA4yOC5Db25uZWN0",
            "aW9uU3VpdGUuQ2xpZW50LkxpdmVDb25uZWN0aW9uLlRyYW5zZmVyRGlyZWN0",
            "aW9uEkEKBGtpbmQYAyABKA4yMy5Db25uZWN0aW9uU3VpdGUuQ2xpZW50Lkxp",
            "dmVDb25uZWN0aW9uLlRyYW5zZmVyS2luZBIPCgdmaWxlX2lkGAQgASgDEhIK",
            "CmJ5dGVzX2RvbmUYBSABKAQSEwoLYnl0ZXNfdG90YWwYBiABKAQSHQoQYnl0",
            "ZXNfcGVyX3NlY29uZBgHIAEoBEgAiAEBEhkKDHNlY29uZHNfbGVmdBgIIAEo",
            "BUgBiAEBEg8KB3N0YWxsZWQYCSABKAhCEwoRX2J5dGVzX3Blcl9zZWNvbmRC",
            "DwoNX3NlY29uZHNfbGVmdCLdAQoHSWNtU3luYxIwCgxyZXF1ZXN0ZWRfYXQY",
            "ASABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEhQKDHJlcXVlc3Rl",
            "ZF9ieRgCIAEoCRJCCgVzdGF0ZRgDIAEoDjIzLkNvbm5lY3Rpb25TdWl0ZS5D",
            "bGllbnQuTGl2ZUNvbm5lY3Rpb24uSWNtU3luY1N0YXRlEi4KCmNoZWNrZWRf",
            "YXQYBCABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEhYKDm1haWxz",
            "X3JlY2VpdmVkGAUgASgFIqQFCgtTZXJ2ZXJSZXBseRJ3CiRhdmFpbGFibGVf",
            "cmVwbGljYXRpb25fZGF0YV90b191cGxvYWQYASABKAsyRy5Db25uZWN0aW9u",
            "U3VpdGUuQ2xpZW50LkxpdmVDb25uZWN0aW9uLkF2YWlsYWJsZVJlcGxpY2F0",
            "aW9uRGF0YVRvVXBsb2FkSAASYAoYYXZhaWxhYmxlX21haWxfdG9fdXBsb2Fk",
            "GAIgASgLMjwuQ29ubmVjdGlvblN1aXRlLkNsaWVudC5MaXZlQ29ubmVjdGlv",
            "bi5BdmFpbGFibGVNYWlsVG9VcGxvYWRIABJbChVjb25maXJtX3N0YXR1c191",
            "cGRhdGUYAyABKAsyOi5Db25uZWN0aW9uU3VpdGUuQ2xpZW50LkxpdmVDb25u",
            "ZWN0aW9uLkNvbmZpcm1TdGF0dXNVcGRhdGVIABJlChp0cmFuc21pc3Npb25f",
            "cHJvdG9jb2xfaW5mbxgEIAEoCzI/LkNvbm5lY3Rpb25TdWl0ZS5DbGllbnQu",
            "TGl2ZUNvbm5lY3Rpb24uVHJhbnNtaXNzaW9uUHJvdG9jb2xJbmZvSAASUQoQ",
            "Z2V0X2ljbV9hY3Rpdml0eRgGIAEoCzI1LkNvbm5lY3Rpb25TdWl0ZS5DbGll",
            "bnQuTGl2ZUNvbm5lY3Rpb24uR2V0SWNtQWN0aXZpdHlIABJCCghzeW5jX25v",
            "dxgHIAEoCzIuLkNvbm5lY3Rpb25TdWl0ZS5DbGllbnQuTGl2ZUNvbm5lY3Rp",
            "b24uU3luY05vd0gAElcKE3J1bl9jb25uZWN0aW9uX3Rlc3QYCCABKAsyOC5D",
            "b25uZWN0aW9uU3VpdGUuQ2xpZW50LkxpdmVDb25uZWN0aW9uLlJ1bkNvbm5l",
            "Y3Rpb25UZXN0SABCBgoEZGF0YSLvAQoQSWNtQWN0aXZpdHlFdmVudBIKCgJp",
            "ZBgBIAEoAxIoCgR0aW1lGAIgASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVz",
            "dGFtcBIMCgR0eXBlGAMgASgJEg0KBWJhc2ljGAQgASgIEg8KB21lc3NhZ2UY",
            "BSABKAkSDgoGZGV0YWlsGAYgASgJEhIKCmlzX3Byb2JsZW0YByABKAgSDAoE",
            "dXNlchgIIAEoCRJFCgVtYWlscxgJIAMoCzI2LkNvbm5lY3Rpb25TdWl0ZS5D",
            "bGllbnQuTGl2ZUNvbm5lY3Rpb24uSWNtQWN0aXZpdHlNYWlsIlwKD0ljbUFj",
            "dGl2aXR5TWFpbBIKCgJpZBgBIAEoAxIPCgdzdWJqZWN0GAIgASgJEgwKBGZy",
            "b20YAyABKAkSCgoCdG8YBCABKAkSEgoKc2l6ZV9ieXRlcxgFIAEoBCJxCg5H",
            "ZXRJY21BY3Rpdml0eRISCgpyZXF1ZXN0X2lkGAEgASgDEhUKDXByb2JsZW1z",
            "X29ubHkYAiABKAgSEgoKYmFzaWNfb25seRgDIAEoCBINCgVsaW1pdBgFIAEo",
            "BRIRCgliZWZvcmVfaWQYBiABKAMi8gEKD0ljbUFjdGl2aXR5UGFnZRISCgpy",
            "ZXF1ZXN0X2lkGAEgASgDEkcKBmV2ZW50cxgCIAMoCzI3LkNvbm5lY3Rpb25T",
            "dWl0ZS5DbGllbnQuTGl2ZUNvbm5lY3Rpb24uSWNtQWN0aXZpdHlFdmVudBIQ",
            "CghoYXNfbW9yZRgDIAEoCBI1ChFsYXN0X21haWxfc2VudF9hdBgEIAEoCzIa",
            "Lmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASOQoVbGFzdF9tYWlsX3JlY2Vp",
            "dmVkX2F0GAUgASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcCIfCgdT",
            "eW5jTm93EhQKDHJlcXVlc3RlZF9ieRgBIAEoCSInChFSdW5Db25uZWN0aW9u",
            "VGVzdBISCgpyZXF1ZXN0X2lkGAEgASgDIooBChRDb25uZWN0aW9uVGVzdFJl",
            "c3VsdBISCgpyZXF1ZXN0X2lkGAEgASgDEkYKBmNoZWNrcxgCIAMoCzI2LkNv",
            "bm5lY3Rpb25TdWl0ZS5DbGllbnQuTGl2ZUNvbm5lY3Rpb24uQ29ubmVjdGlv",
            "bkNoZWNrEhYKDnNlcnZlcl9hZGRyZXNzGAMgASgJIn4KD0Nvbm5lY3Rpb25D",
            "aGVjaxIKCgJpZBgBIAEoCRINCgV0aXRsZRgCIAEoCRIOCgZzdGF0dXMYAyAB",
            "KAkSDgoGcmVzdWx0GAQgASgJEg4KBmRldGFpbBgFIAEoCRITCgtkdXJhdGlv",
            "bl9tcxgGIAEoAxILCgNmaXgYByADKAkiRwoYVHJhbnNtaXNzaW9uUHJvdG9j",
            "b2xJbmZvEisKI2lzX25ld190cmFuc21pc3Npb25fcHJvdG9jb2xfaW5fdXNl",
            "GAEgASgIIjkKE0NvbmZpcm1TdGF0dXNVcGRhdGUSDwoHZmlsZV9pZBgBIAEo",
            "AxIRCglzdWNjZWVkZWQYAiABKAgi0QMKFUF2YWlsYWJsZU1haWxUb1VwbG9h",
            "ZBIPCgdmaWxlX2lkGAEgASgDEhUKDWFic29sdXRlX3BhdGgYAiABKAkSEAoI",
            "cHJpb3JpdHkYAyABKA0SDwoHc3ViamVjdBgEIAEoCRIOCgZzZW5kZXIYBSAB",
            "KAkSGQoRYXR0YWNobWVudHNfY291bnQYBiABKA0SKAoEdGltZRgHIAEoCzIa",
            "Lmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXASEQoJY29tcF9zaXplGAggASgE",
            "EhEKCWZpbGVfc2l6ZRgJIAEoBBIZChFzZW5kZXJfYWNjb3VudF9pZBgKIAEo",
            "BBJECgpyZWNpcGllbnRzGAsgAygLMjAuQ29ubmVjdGlvblN1aXRlLkNsaWVu",
            "dC5MaXZlQ29ubmVjdGlvbi5SZWNpcGllbnQSRwoNY2NfcmVjaXBpZW50cxgM",
            "IAMoCzIwLkNvbm5lY3Rpb25TdWl0ZS5DbGllbnQuTGl2ZUNvbm5lY3Rpb24u",
            "UmVjaXBpZW50EkgKDmJjY19yZWNpcGllbnRzGA0gAygLMjAuQ29ubmVjdGlv",
            "blN1aXRlLkNsaWVudC5MaXZlQ29ubmVjdGlvbi5SZWNpcGllbnQiWAogQXZh",
            "aWxhYmxlUmVwbGljYXRpb25EYXRhVG9VcGxvYWQSHQoVZmlsZV9uYW1lX3dp",
            "dGhvdXRfZXh0GAEgASgJEhUKDWFic29sdXRlX3BhdGgYAiABKAkiKgoJUmVj",
            "aXBpZW50Eg8KB2FkZHJlc3MYASABKAkSDAoEbmFtZRgCIAEoCSqBAQoMSWNt",
            "U3luY1N0YXRlEhoKFklDTV9TWU5DX1NUQVRFX1BFTkRJTkcQABIdChlJQ01f",
            "U1lOQ19TVEFURV9VUF9UT19EQVRFEAESGwoXSUNNX1NZTkNfU1RBVEVfUkVD",
            "RUlWRUQQAhIZChVJQ01fU1lOQ19TVEFURV9GQUlMRUQQAypTChFUcmFuc2Zl",
            "ckRpcmVjdGlvbhIdChlUUkFOU0ZFUl9ESVJFQ1RJT05fVVBMT0FEEAASHwob",
            "VFJBTlNGRVJfRElSRUNUSU9OX0RPV05MT0FEEAEqRQoMVHJhbnNmZXJLaW5k",
            "EhYKElRSQU5TRkVSX0tJTkRfTUFJTBAAEh0KGVRSQU5TRkVSX0tJTkRfUkVQ",
            "TElDQVRJT04QATKIAQoOTGl2ZUNvbm5lY3Rpb24SdgoET3BlbhI0LkNvbm5l",
            "Y3Rpb25TdWl0ZS5DbGllbnQuTGl2ZUNvbm5lY3Rpb24uQ2xpZW50UmVxdWVz",
            "dBoyLkNvbm5lY3Rpb25TdWl0ZS5DbGllbnQuTGl2ZUNvbm5lY3Rpb24uU2Vy",
            "dmVyUmVwbHkiACgBMAFiBnByb3RvMw=="));
      // Links the decoded schema to CLR types. The dependency array supplies the Timestamp
      // descriptor so that references to google.protobuf.Timestamp resolve, and leaving it out
      // makes the build throw. The enum array and the 28 message entries are matched by position
      // to the enums and messages in the bytes, and each property-name list is matched by position
      // to that message's fields, so reordering or dropping an entry binds the wrong type or name.
      // Null extension and nested-type slots mean no extensions are registered and every message
      // is top-level. InitiateConnectionRequest, ConnectionEstablished, ConnectionClosed,
      // TransmissionStarted and TransmissionCompleted have null property lists because they have
      // no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::IxdeTec.Client.LiveConnection.IcmSyncState), typeof(global::IxdeTec.Client.LiveConnection.TransferDirection), typeof(global::IxdeTec.Client.LiveConnection.TransferKind), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.ClientRequest), global::IxdeTec.Client.LiveConnection.ClientRequest.Parser, new[]{ "InitiateConnection", "ConfirmUpload", "UpdateConnectionState", "UpdateTransmissionState", "NotifyUploadFileNotFound", "IcmActivityPage", "ConnectionTestResult", "IcmStatus" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.InitiateConnectionRequest), global::IxdeTec.Client.LiveConnection.InitiateConnectionRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.ConfirmSuccessfulUpload), global::IxdeTec.Client.LiveConnection.ConfirmSuccessfulUpload.Parser, new[]{ "FileId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.UpdateConnectionState), global::IxdeTec.Client.LiveConnection.UpdateConnectionState.Parser, new[]{ "Established", "Closed" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.UpdateTransmissionState), global::IxdeTec.Client.LiveConnection.UpdateTransmissionState.Parser, new[]{ "Upload", "Download" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.TransmissionState), global::IxdeTec.Client.LiveConnection.TransmissionState.Parser, new[]{ "Started", "Completed" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.ConnectionEstablished), global::IxdeTec.Client.LiveConnection.ConnectionEstablished.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.ConnectionClosed), global::IxdeTec.Client.LiveConnection.ConnectionClosed.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.TransmissionStarted), global::IxdeTec.Client.LiveConnection.TransmissionStarted.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.TransmissionCompleted), global::IxdeTec.Client.LiveConnection.TransmissionCompleted.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.NotifyUploadFileNotFound), global::IxdeTec.Client.LiveConnection.NotifyUploadFileNotFound.Parser, new[]{ "FileId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.IcmStatus), global::IxdeTec.Client.LiveConnection.IcmStatus.Parser, new[]{ "LastCheckAt", "Transfers", "LastSync" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.TransferProgress), global::IxdeTec.Client.LiveConnection.TransferProgress.Parser, new[]{ "TransferId", "Direction", "Kind", "FileId", "BytesDone", "BytesTotal", "BytesPerSecond", "SecondsLeft", "Stalled" }, new[]{ "BytesPerSecond", "SecondsLeft" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.IcmSync), global::IxdeTec.Client.LiveConnection.IcmSync.Parser, new[]{ "RequestedAt", "RequestedBy", "State", "CheckedAt", "MailsReceived" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.ServerReply), global::IxdeTec.Client.LiveConnection.ServerReply.Parser, new[]{ "AvailableReplicationDataToUpload", "AvailableMailToUpload", "ConfirmStatusUpdate", "TransmissionProtocolInfo", "GetIcmActivity", "SyncNow", "RunConnectionTest" }, new[]{ "Data" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.IcmActivityEvent), global::IxdeTec.Client.LiveConnection.IcmActivityEvent.Parser, new[]{ "Id", "Time", "Type", "Basic", "Message", "Detail", "IsProblem", "User", "Mails" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.IcmActivityMail), global::IxdeTec.Client.LiveConnection.IcmActivityMail.Parser, new[]{ "Id", "Subject", "From", "To", "SizeBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.GetIcmActivity), global::IxdeTec.Client.LiveConnection.GetIcmActivity.Parser, new[]{ "RequestId", "ProblemsOnly", "BasicOnly", "Limit", "BeforeId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.IcmActivityPage), global::IxdeTec.Client.LiveConnection.IcmActivityPage.Parser, new[]{ "RequestId", "Events", "HasMore", "LastMailSentAt", "LastMailReceivedAt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.SyncNow), global::IxdeTec.Client.LiveConnection.SyncNow.Parser, new[]{ "RequestedBy" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.RunConnectionTest), global::IxdeTec.Client.LiveConnection.RunConnectionTest.Parser, new[]{ "RequestId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.ConnectionTestResult), global::IxdeTec.Client.LiveConnection.ConnectionTestResult.Parser, new[]{ "RequestId", "Checks", "ServerAddress" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.ConnectionCheck), global::IxdeTec.Client.LiveConnection.ConnectionCheck.Parser, new[]{ "Id", "Title", "Status", "Result", "Detail", "DurationMs", "Fix" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.TransmissionProtocolInfo), global::IxdeTec.Client.LiveConnection.TransmissionProtocolInfo.Parser, new[]{ "IsNewTransmissionProtocolInUse" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.ConfirmStatusUpdate), global::IxdeTec.Client.LiveConnection.ConfirmStatusUpdate.Parser, new[]{ "FileId", "Succeeded" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.AvailableMailToUpload), global::IxdeTec.Client.LiveConnection.AvailableMailToUpload.Parser, new[]{ "FileId", "AbsolutePath", "Priority", "Subject", "Sender", "AttachmentsCount", "Time", "CompSize", "FileSize", "SenderAccountId", "Recipients", "CcRecipients", "BccRecipients" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.AvailableReplicationDataToUpload), global::IxdeTec.Client.LiveConnection.AvailableReplicationDataToUpload.Parser, new[]{ "FileNameWithoutExt", "AbsolutePath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::IxdeTec.Client.LiveConnection.Recipient), global::IxdeTec.Client.LiveConnection.Recipient.Parser, new[]{ "Address", "Name" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
