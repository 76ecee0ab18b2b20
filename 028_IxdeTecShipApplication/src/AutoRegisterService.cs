/*
 * Base class for request handlers that logs entry with the request type's full name, then passes
 * the request to the subclass's InternalHandle and returns that task unchanged.
 * AddAutoRegisterServices finds concrete subclasses and registers them.
 */
using IxdeTec.Ship.Application.Infrastructure.Logging;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application;

public abstract class AutoRegisterService<TRequest, TResult>
{
    private readonly ILogger<AutoRegisterService<TRequest, TResult>> _logger;

    protected AutoRegisterService(ILogger<AutoRegisterService<TRequest, TResult>> logger)
    {
        _logger = logger;
    }

    public Task<TResult> Handle(TRequest request, CancellationToken cancellationToken)
    {
        CommonLog.OnHandlerEnter(_logger, typeof(TRequest).FullName);

        return InternalHandle(request, cancellationToken);
    }

    protected abstract Task<TResult> InternalHandle(TRequest request, CancellationToken cancellationToken);
}
