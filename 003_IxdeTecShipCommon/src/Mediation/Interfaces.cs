using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Common.Mediation;

/// <summary>A request with no result; handled as a request for <see cref="Unit"/>.</summary>
public interface IRequest : IRequest<Unit>
{
}

public interface IRequest<out TResponse>
{
}

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
	Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}

public interface IDispatcher
{
	Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default);

	Task Send(IRequest request, CancellationToken cancellationToken = default);
}
