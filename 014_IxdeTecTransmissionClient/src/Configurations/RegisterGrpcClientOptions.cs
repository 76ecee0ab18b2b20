/*
 * Describes how one gRPC client is registered: the ServiceDependency it targets, whether it needs
 * auth or keep-alive, and a function that builds its HttpMessageHandler from the service provider
 * and a bool. Because this is a record, two instances are equal when all four backing fields
 * match.
 */
namespace IxdeTec.Transmission.Client.Configurations;

public record RegisterGrpcClientOptions
{
    private readonly ServiceDependency _dependency;
    private readonly bool _requiresAuth;
    private readonly bool _addKeepAlive;
    private readonly Func<IServiceProvider, bool, HttpMessageHandler> _httpMessageHandlerResolverFunc;

    public ServiceDependency Dependency
    {
        get => _dependency;
        init => _dependency = value;
    }

    public bool RequiresAuth
    {
        get => _requiresAuth;
        init => _requiresAuth = value;
    }

    public bool AddKeepAlive
    {
        get => _addKeepAlive;
        init => _addKeepAlive = value;
    }

    public Func<IServiceProvider, bool, HttpMessageHandler> HttpMessageHandlerResolverFunc
    {
        get => _httpMessageHandlerResolverFunc;
        init => _httpMessageHandlerResolverFunc = value;
    }
}
