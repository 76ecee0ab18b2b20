/*
 * Contract for checking a token asynchronously; callers pass a cancellation token and get an
 * IntrospectResult back.
 */
using Google.Protobuf;
using Smtp.Server.Domain;

namespace Smtp.Server.Services
{
    /// <summary>
    /// 异步 Introspect（返回是否激活/用户信息）
    /// </summary>
    public interface IAuthenticationService
    {
        Task<IntrospectResult> Introspect(string token, CancellationToken cancellationToken);
    }
}
