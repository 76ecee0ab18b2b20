#pragma warning disable 0414, 1591
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Access.Client.Shared {
  /// <summary>Informação do Serviço Account</summary>
  public static partial class Account
  {
    static readonly string __ServiceName = "Access.Client.Shared.Account";

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_PROTOBUF_BUFFER_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.AuthenticationRequest> __Marshaller_Access_Client_Shared_AuthenticationRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.AuthenticationRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.AuthenticationReply> __Marshaller_Access_Client_Shared_AuthenticationReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.AuthenticationReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetAccountDetailsRequest> __Marshaller_Access_Client_Shared_GetAccountDetailsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetAccountDetailsRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetAccountDetailsReply> __Marshaller_Access_Client_Shared_GetAccountDetailsReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetAccountDetailsReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetAccountRolesRequest> __Marshaller_Access_Client_Shared_GetAccountRolesRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetAccountRolesRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetAccountRolesReply> __Marshaller_Access_Client_Shared_GetAccountRolesReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetAccountRolesReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetAccountHireRequest> __Marshaller_Access_Client_Shared_GetAccountHireRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetAccountHireRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetAccountHireReply> __Marshaller_Access_Client_Shared_GetAccountHireReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetAccountHireReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.ListAccountDetailsRequest> __Marshaller_Access_Client_Shared_ListAccountDetailsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.ListAccountDetailsRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.ListAccountDetailsReply> __Marshaller_Access_Client_Shared_ListAccountDetailsReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.ListAccountDetailsReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.ListAccountsRequest> __Marshaller_Access_Client_Shared_ListAccountsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.ListAccountsRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.ListAccountsReply> __Marshaller_Access_Client_Shared_ListAccountsReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.ListAccountsReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetAccountPasswordPolicyRequest> __Marshaller_Access_Client_Shared_GetAccountPasswordPolicyRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetAccountPasswordPolicyRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetAccountPasswordPolicyReply> __Marshaller_Access_Client_Shared_GetAccountPasswordPolicyReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetAccountPasswordPolicyReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.ChangeAccountPasswordRequest> __Marshaller_Access_Client_Shared_ChangeAccountPasswordRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.ChangeAccountPasswordRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.ChangeAccountPasswordReply> __Marshaller_Access_Client_Shared_ChangeAccountPasswordReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.ChangeAccountPasswordReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.VerifyAliasRequest> __Marshaller_Access_Client_Shared_VerifyAliasRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.VerifyAliasRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.VerifyAliasReply> __Marshaller_Access_Client_Shared_VerifyAliasReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.VerifyAliasReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.RequestPasswordChangeRequest> __Marshaller_Access_Client_Shared_RequestPasswordChangeRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.RequestPasswordChangeRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Google.Protobuf.WellKnownTypes.Empty> __Marshaller_google_protobuf_Empty = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Google.Protobuf.WellKnownTypes.Empty.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest> __Marshaller_Access_Client_Shared_GetApproversOfRequestResetPasswordRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetApproversOfRequestResetReply> __Marshaller_Access_Client_Shared_GetApproversOfRequestResetReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetApproversOfRequestResetReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.RegisterHireRequest> __Marshaller_Access_Client_Shared_RegisterHireRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.RegisterHireRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.RegisterHireReply> __Marshaller_Access_Client_Shared_RegisterHireReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.RegisterHireReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetWebmailAccessRequest> __Marshaller_Access_Client_Shared_GetWebmailAccessRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetWebmailAccessRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.GetWebmailAccessReply> __Marshaller_Access_Client_Shared_GetWebmailAccessReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.GetWebmailAccessReply.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest> __Marshaller_Access_Client_Shared_ListDisabledOrDeletedAccountsRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest.Parser));
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply> __Marshaller_Access_Client_Shared_ListDisabledOrDeletedAccountsReply = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply.Parser));

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.AuthenticationRequest, global::Access.Client.Shared.AuthenticationReply> __Method_Authenticate = new grpc::Method<global::Access.Client.Shared.AuthenticationRequest, global::Access.Client.Shared.AuthenticationReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "Authenticate",
        __Marshaller_Access_Client_Shared_AuthenticationRequest,
        __Marshaller_Access_Client_Shared_AuthenticationReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.GetAccountDetailsRequest, global::Access.Client.Shared.GetAccountDetailsReply> __Method_GetAccountDetails = new grpc::Method<global::Access.Client.Shared.GetAccountDetailsRequest, global::Access.Client.Shared.GetAccountDetailsReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetAccountDetails",
        __Marshaller_Access_Client_Shared_GetAccountDetailsRequest,
        __Marshaller_Access_Client_Shared_GetAccountDetailsReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.GetAccountRolesRequest, global::Access.Client.Shared.GetAccountRolesReply> __Method_GetAccountRoles = new grpc::Method<global::Access.Client.Shared.GetAccountRolesRequest, global::Access.Client.Shared.GetAccountRolesReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetAccountRoles",
        __Marshaller_Access_Client_Shared_GetAccountRolesRequest,
        __Marshaller_Access_Client_Shared_GetAccountRolesReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.GetAccountHireRequest, global::Access.Client.Shared.GetAccountHireReply> __Method_GetAccountHire = new grpc::Method<global::Access.Client.Shared.GetAccountHireRequest, global::Access.Client.Shared.GetAccountHireReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetAccountHire",
        __Marshaller_Access_Client_Shared_GetAccountHireRequest,
        __Marshaller_Access_Client_Shared_GetAccountHireReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.ListAccountDetailsRequest, global::Access.Client.Shared.ListAccountDetailsReply> __Method_ListAccountDetails = new grpc::Method<global::Access.Client.Shared.ListAccountDetailsRequest, global::Access.Client.Shared.ListAccountDetailsReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListAccountDetails",
        __Marshaller_Access_Client_Shared_ListAccountDetailsRequest,
        __Marshaller_Access_Client_Shared_ListAccountDetailsReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.ListAccountsRequest, global::Access.Client.Shared.ListAccountsReply> __Method_ListAccounts = new grpc::Method<global::Access.Client.Shared.ListAccountsRequest, global::Access.Client.Shared.ListAccountsReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListAccounts",
        __Marshaller_Access_Client_Shared_ListAccountsRequest,
        __Marshaller_Access_Client_Shared_ListAccountsReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.GetAccountPasswordPolicyRequest, global::Access.Client.Shared.GetAccountPasswordPolicyReply> __Method_GetAccountPasswordPolicy = new grpc::Method<global::Access.Client.Shared.GetAccountPasswordPolicyRequest, global::Access.Client.Shared.GetAccountPasswordPolicyReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetAccountPasswordPolicy",
        __Marshaller_Access_Client_Shared_GetAccountPasswordPolicyRequest,
        __Marshaller_Access_Client_Shared_GetAccountPasswordPolicyReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.ChangeAccountPasswordRequest, global::Access.Client.Shared.ChangeAccountPasswordReply> __Method_ChangeAccountPassword = new grpc::Method<global::Access.Client.Shared.ChangeAccountPasswordRequest, global::Access.Client.Shared.ChangeAccountPasswordReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ChangeAccountPassword",
        __Marshaller_Access_Client_Shared_ChangeAccountPasswordRequest,
        __Marshaller_Access_Client_Shared_ChangeAccountPasswordReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.VerifyAliasRequest, global::Access.Client.Shared.VerifyAliasReply> __Method_VerifyAlias = new grpc::Method<global::Access.Client.Shared.VerifyAliasRequest, global::Access.Client.Shared.VerifyAliasReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "VerifyAlias",
        __Marshaller_Access_Client_Shared_VerifyAliasRequest,
        __Marshaller_Access_Client_Shared_VerifyAliasReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.RequestPasswordChangeRequest, global::Google.Protobuf.WellKnownTypes.Empty> __Method_RequestPasswordChange = new grpc::Method<global::Access.Client.Shared.RequestPasswordChangeRequest, global::Google.Protobuf.WellKnownTypes.Empty>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RequestPasswordChange",
        __Marshaller_Access_Client_Shared_RequestPasswordChangeRequest,
        __Marshaller_google_protobuf_Empty);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest, global::Access.Client.Shared.GetApproversOfRequestResetReply> __Method_GetApproversOfRequestResetPassword = new grpc::Method<global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest, global::Access.Client.Shared.GetApproversOfRequestResetReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetApproversOfRequestResetPassword",
        __Marshaller_Access_Client_Shared_GetApproversOfRequestResetPasswordRequest,
        __Marshaller_Access_Client_Shared_GetApproversOfRequestResetReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.RegisterHireRequest, global::Access.Client.Shared.RegisterHireReply> __Method_RegisterHire = new grpc::Method<global::Access.Client.Shared.RegisterHireRequest, global::Access.Client.Shared.RegisterHireReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "RegisterHire",
        __Marshaller_Access_Client_Shared_RegisterHireRequest,
        __Marshaller_Access_Client_Shared_RegisterHireReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.GetWebmailAccessRequest, global::Access.Client.Shared.GetWebmailAccessReply> __Method_GetWebmailAccess = new grpc::Method<global::Access.Client.Shared.GetWebmailAccessRequest, global::Access.Client.Shared.GetWebmailAccessReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetWebmailAccess",
        __Marshaller_Access_Client_Shared_GetWebmailAccessRequest,
        __Marshaller_Access_Client_Shared_GetWebmailAccessReply);

    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest, global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply> __Method_ListDisabledOrDeletedAccounts = new grpc::Method<global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest, global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply>(
        grpc::MethodType.Unary,
        __ServiceName,
        "ListDisabledOrDeletedAccounts",
        __Marshaller_Access_Client_Shared_ListDisabledOrDeletedAccountsRequest,
        __Marshaller_Access_Client_Shared_ListDisabledOrDeletedAccountsReply);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::Access.Client.Shared.AccountReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of Account</summary>
    [grpc::BindServiceMethod(typeof(Account), "BindService")]
    public abstract partial class AccountBase
    {
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.AuthenticationReply> Authenticate(global::Access.Client.Shared.AuthenticationRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.GetAccountDetailsReply> GetAccountDetails(global::Access.Client.Shared.GetAccountDetailsRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.GetAccountRolesReply> GetAccountRoles(global::Access.Client.Shared.GetAccountRolesRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.GetAccountHireReply> GetAccountHire(global::Access.Client.Shared.GetAccountHireRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.ListAccountDetailsReply> ListAccountDetails(global::Access.Client.Shared.ListAccountDetailsRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.ListAccountsReply> ListAccounts(global::Access.Client.Shared.ListAccountsRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.GetAccountPasswordPolicyReply> GetAccountPasswordPolicy(global::Access.Client.Shared.GetAccountPasswordPolicyRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.ChangeAccountPasswordReply> ChangeAccountPassword(global::Access.Client.Shared.ChangeAccountPasswordRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.VerifyAliasReply> VerifyAlias(global::Access.Client.Shared.VerifyAliasRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> RequestPasswordChange(global::Access.Client.Shared.RequestPasswordChangeRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.GetApproversOfRequestResetReply> GetApproversOfRequestResetPassword(global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.RegisterHireReply> RegisterHire(global::Access.Client.Shared.RegisterHireRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.GetWebmailAccessReply> GetWebmailAccess(global::Access.Client.Shared.GetWebmailAccessRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task<global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply> ListDisabledOrDeletedAccounts(global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest request, grpc::ServerCallContext context)
      {
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

    }

    /// <summary>Client for Account</summary>
    public partial class AccountClient : grpc::ClientBase<AccountClient>
    {
      /// <summary>Creates a new client for Account</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public AccountClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for Account that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public AccountClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected AccountClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected AccountClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.AuthenticationReply Authenticate(global::Access.Client.Shared.AuthenticationRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return Authenticate(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.AuthenticationReply Authenticate(global::Access.Client.Shared.AuthenticationRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_Authenticate, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.AuthenticationReply> AuthenticateAsync(global::Access.Client.Shared.AuthenticationRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return AuthenticateAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.AuthenticationReply> AuthenticateAsync(global::Access.Client.Shared.AuthenticationRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_Authenticate, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetAccountDetailsReply GetAccountDetails(global::Access.Client.Shared.GetAccountDetailsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetAccountDetails(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetAccountDetailsReply GetAccountDetails(global::Access.Client.Shared.GetAccountDetailsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_GetAccountDetails, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetAccountDetailsReply> GetAccountDetailsAsync(global::Access.Client.Shared.GetAccountDetailsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetAccountDetailsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetAccountDetailsReply> GetAccountDetailsAsync(global::Access.Client.Shared.GetAccountDetailsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_GetAccountDetails, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetAccountRolesReply GetAccountRoles(global::Access.Client.Shared.GetAccountRolesRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetAccountRoles(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetAccountRolesReply GetAccountRoles(global::Access.Client.Shared.GetAccountRolesRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_GetAccountRoles, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetAccountRolesReply> GetAccountRolesAsync(global::Access.Client.Shared.GetAccountRolesRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetAccountRolesAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetAccountRolesReply> GetAccountRolesAsync(global::Access.Client.Shared.GetAccountRolesRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_GetAccountRoles, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetAccountHireReply GetAccountHire(global::Access.Client.Shared.GetAccountHireRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetAccountHire(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetAccountHireReply GetAccountHire(global::Access.Client.Shared.GetAccountHireRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_GetAccountHire, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetAccountHireReply> GetAccountHireAsync(global::Access.Client.Shared.GetAccountHireRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetAccountHireAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetAccountHireReply> GetAccountHireAsync(global::Access.Client.Shared.GetAccountHireRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_GetAccountHire, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.ListAccountDetailsReply ListAccountDetails(global::Access.Client.Shared.ListAccountDetailsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListAccountDetails(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.ListAccountDetailsReply ListAccountDetails(global::Access.Client.Shared.ListAccountDetailsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ListAccountDetails, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.ListAccountDetailsReply> ListAccountDetailsAsync(global::Access.Client.Shared.ListAccountDetailsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListAccountDetailsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.ListAccountDetailsReply> ListAccountDetailsAsync(global::Access.Client.Shared.ListAccountDetailsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ListAccountDetails, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.ListAccountsReply ListAccounts(global::Access.Client.Shared.ListAccountsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListAccounts(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.ListAccountsReply ListAccounts(global::Access.Client.Shared.ListAccountsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ListAccounts, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.ListAccountsReply> ListAccountsAsync(global::Access.Client.Shared.ListAccountsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListAccountsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.ListAccountsReply> ListAccountsAsync(global::Access.Client.Shared.ListAccountsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ListAccounts, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetAccountPasswordPolicyReply GetAccountPasswordPolicy(global::Access.Client.Shared.GetAccountPasswordPolicyRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetAccountPasswordPolicy(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetAccountPasswordPolicyReply GetAccountPasswordPolicy(global::Access.Client.Shared.GetAccountPasswordPolicyRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_GetAccountPasswordPolicy, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetAccountPasswordPolicyReply> GetAccountPasswordPolicyAsync(global::Access.Client.Shared.GetAccountPasswordPolicyRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetAccountPasswordPolicyAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetAccountPasswordPolicyReply> GetAccountPasswordPolicyAsync(global::Access.Client.Shared.GetAccountPasswordPolicyRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_GetAccountPasswordPolicy, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.ChangeAccountPasswordReply ChangeAccountPassword(global::Access.Client.Shared.ChangeAccountPasswordRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ChangeAccountPassword(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.ChangeAccountPasswordReply ChangeAccountPassword(global::Access.Client.Shared.ChangeAccountPasswordRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ChangeAccountPassword, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.ChangeAccountPasswordReply> ChangeAccountPasswordAsync(global::Access.Client.Shared.ChangeAccountPasswordRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ChangeAccountPasswordAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.ChangeAccountPasswordReply> ChangeAccountPasswordAsync(global::Access.Client.Shared.ChangeAccountPasswordRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ChangeAccountPassword, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.VerifyAliasReply VerifyAlias(global::Access.Client.Shared.VerifyAliasRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return VerifyAlias(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.VerifyAliasReply VerifyAlias(global::Access.Client.Shared.VerifyAliasRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_VerifyAlias, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.VerifyAliasReply> VerifyAliasAsync(global::Access.Client.Shared.VerifyAliasRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return VerifyAliasAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.VerifyAliasReply> VerifyAliasAsync(global::Access.Client.Shared.VerifyAliasRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_VerifyAlias, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Google.Protobuf.WellKnownTypes.Empty RequestPasswordChange(global::Access.Client.Shared.RequestPasswordChangeRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return RequestPasswordChange(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Google.Protobuf.WellKnownTypes.Empty RequestPasswordChange(global::Access.Client.Shared.RequestPasswordChangeRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_RequestPasswordChange, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> RequestPasswordChangeAsync(global::Access.Client.Shared.RequestPasswordChangeRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return RequestPasswordChangeAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> RequestPasswordChangeAsync(global::Access.Client.Shared.RequestPasswordChangeRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_RequestPasswordChange, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetApproversOfRequestResetReply GetApproversOfRequestResetPassword(global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetApproversOfRequestResetPassword(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetApproversOfRequestResetReply GetApproversOfRequestResetPassword(global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_GetApproversOfRequestResetPassword, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetApproversOfRequestResetReply> GetApproversOfRequestResetPasswordAsync(global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetApproversOfRequestResetPasswordAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetApproversOfRequestResetReply> GetApproversOfRequestResetPasswordAsync(global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_GetApproversOfRequestResetPassword, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.RegisterHireReply RegisterHire(global::Access.Client.Shared.RegisterHireRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return RegisterHire(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.RegisterHireReply RegisterHire(global::Access.Client.Shared.RegisterHireRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_RegisterHire, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.RegisterHireReply> RegisterHireAsync(global::Access.Client.Shared.RegisterHireRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return RegisterHireAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.RegisterHireReply> RegisterHireAsync(global::Access.Client.Shared.RegisterHireRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_RegisterHire, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetWebmailAccessReply GetWebmailAccess(global::Access.Client.Shared.GetWebmailAccessRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetWebmailAccess(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.GetWebmailAccessReply GetWebmailAccess(global::Access.Client.Shared.GetWebmailAccessRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_GetWebmailAccess, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetWebmailAccessReply> GetWebmailAccessAsync(global::Access.Client.Shared.GetWebmailAccessRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return GetWebmailAccessAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.GetWebmailAccessReply> GetWebmailAccessAsync(global::Access.Client.Shared.GetWebmailAccessRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_GetWebmailAccess, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply ListDisabledOrDeletedAccounts(global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListDisabledOrDeletedAccounts(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply ListDisabledOrDeletedAccounts(global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.BlockingUnaryCall(__Method_ListDisabledOrDeletedAccounts, null, options, request);
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply> ListDisabledOrDeletedAccountsAsync(global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest request, grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return ListDisabledOrDeletedAccountsAsync(request, new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncUnaryCall<global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply> ListDisabledOrDeletedAccountsAsync(global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest request, grpc::CallOptions options)
      {
        return CallInvoker.AsyncUnaryCall(__Method_ListDisabledOrDeletedAccounts, null, options, request);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected override AccountClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new AccountClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(AccountBase serviceImpl)
    {
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_Authenticate, serviceImpl.Authenticate)
          .AddMethod(__Method_GetAccountDetails, serviceImpl.GetAccountDetails)
          .AddMethod(__Method_GetAccountRoles, serviceImpl.GetAccountRoles)
          .AddMethod(__Method_GetAccountHire, serviceImpl.GetAccountHire)
          .AddMethod(__Method_ListAccountDetails, serviceImpl.ListAccountDetails)
          .AddMethod(__Method_ListAccounts, serviceImpl.ListAccounts)
          .AddMethod(__Method_GetAccountPasswordPolicy, serviceImpl.GetAccountPasswordPolicy)
          .AddMethod(__Method_ChangeAccountPassword, serviceImpl.ChangeAccountPassword)
          .AddMethod(__Method_VerifyAlias, serviceImpl.VerifyAlias)
          .AddMethod(__Method_RequestPasswordChange, serviceImpl.RequestPasswordChange)
          .AddMethod(__Method_GetApproversOfRequestResetPassword, serviceImpl.GetApproversOfRequestResetPassword)
          .AddMethod(__Method_RegisterHire, serviceImpl.RegisterHire)
          .AddMethod(__Method_GetWebmailAccess, serviceImpl.GetWebmailAccess)
          .AddMethod(__Method_ListDisabledOrDeletedAccounts, serviceImpl.ListDisabledOrDeletedAccounts).Build();
    }

    /// <summary>Register service method with a service binder with or without implementation. Useful when customizing the service binding logic.
    /// Note: this method is part of an experimental API that can change or be removed without any prior notice.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, AccountBase serviceImpl)
    {
      serviceBinder.AddMethod(__Method_Authenticate, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.AuthenticationRequest, global::Access.Client.Shared.AuthenticationReply>(serviceImpl.Authenticate));
      serviceBinder.AddMethod(__Method_GetAccountDetails, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.GetAccountDetailsRequest, global::Access.Client.Shared.GetAccountDetailsReply>(serviceImpl.GetAccountDetails));
      serviceBinder.AddMethod(__Method_GetAccountRoles, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.GetAccountRolesRequest, global::Access.Client.Shared.GetAccountRolesReply>(serviceImpl.GetAccountRoles));
      serviceBinder.AddMethod(__Method_GetAccountHire, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.GetAccountHireRequest, global::Access.Client.Shared.GetAccountHireReply>(serviceImpl.GetAccountHire));
      serviceBinder.AddMethod(__Method_ListAccountDetails, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.ListAccountDetailsRequest, global::Access.Client.Shared.ListAccountDetailsReply>(serviceImpl.ListAccountDetails));
      serviceBinder.AddMethod(__Method_ListAccounts, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.ListAccountsRequest, global::Access.Client.Shared.ListAccountsReply>(serviceImpl.ListAccounts));
      serviceBinder.AddMethod(__Method_GetAccountPasswordPolicy, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.GetAccountPasswordPolicyRequest, global::Access.Client.Shared.GetAccountPasswordPolicyReply>(serviceImpl.GetAccountPasswordPolicy));
      serviceBinder.AddMethod(__Method_ChangeAccountPassword, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.ChangeAccountPasswordRequest, global::Access.Client.Shared.ChangeAccountPasswordReply>(serviceImpl.ChangeAccountPassword));
      serviceBinder.AddMethod(__Method_VerifyAlias, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.VerifyAliasRequest, global::Access.Client.Shared.VerifyAliasReply>(serviceImpl.VerifyAlias));
      serviceBinder.AddMethod(__Method_RequestPasswordChange, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.RequestPasswordChangeRequest, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.RequestPasswordChange));
      serviceBinder.AddMethod(__Method_GetApproversOfRequestResetPassword, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.GetApproversOfRequestResetPasswordRequest, global::Access.Client.Shared.GetApproversOfRequestResetReply>(serviceImpl.GetApproversOfRequestResetPassword));
      serviceBinder.AddMethod(__Method_RegisterHire, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.RegisterHireRequest, global::Access.Client.Shared.RegisterHireReply>(serviceImpl.RegisterHire));
      serviceBinder.AddMethod(__Method_GetWebmailAccess, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.GetWebmailAccessRequest, global::Access.Client.Shared.GetWebmailAccessReply>(serviceImpl.GetWebmailAccess));
      serviceBinder.AddMethod(__Method_ListDisabledOrDeletedAccounts, serviceImpl == null ? null : new grpc::UnaryServerMethod<global::Access.Client.Shared.ListDisabledOrDeletedAccountsRequest, global::Access.Client.Shared.ListDisabledOrDeletedAccountsReply>(serviceImpl.ListDisabledOrDeletedAccounts));
    }

  }
}
#endregion
