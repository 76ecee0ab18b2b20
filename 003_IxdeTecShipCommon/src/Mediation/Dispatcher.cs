/*
 * Provides a small mediator whose Send finds the IRequestHandler<TRequest, TResponse> registered
 * for the request's runtime type and returns that handler's task. Callers know only TResponse, so
 * a per-request-type HandlerWrapper, built once by reflection, supplies TRequest and performs the
 * typed cast. Wrappers hold no state and are cached in a static dictionary shared by all
 * Dispatcher instances, while handlers are resolved anew from the provider on every call.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace IxdeTec.Ship.Common.Mediation;

/// <summary>
/// An empty result type, so requests without a response flow through the same generic TResponse
/// path; all instances compare equal as a record struct.
/// </summary>
public readonly record struct Unit
{
	public static Unit Value { get; } = new Unit();
}

public interface IRequestHandler<in TRequest> : IRequestHandler<TRequest, Unit> where TRequest : IRequest
{
	/// <summary>
	/// Handlers implement only the Task-returning Handle; this explicit default member adapts it to
	/// the two-argument interface the dispatcher resolves, awaiting it and then returning
	/// Unit.Value.
	/// </summary>
	async Task<Unit> IRequestHandler<TRequest, Unit>.Handle(TRequest request, CancellationToken cancellationToken)
	{
		await Handle(request, cancellationToken);
		return Unit.Value;
	}

	Task Handle(TRequest request, CancellationToken cancellationToken);
}

public sealed class Dispatcher : IDispatcher
{
	private static readonly ConcurrentDictionary<Type, HandlerWrapperBase> Wrappers = new ConcurrentDictionary<Type, HandlerWrapperBase>();

	private readonly IServiceProvider _serviceProvider;

	public Dispatcher(IServiceProvider serviceProvider)
	{
		this._serviceProvider = serviceProvider;
	}

	public Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		// The static lambda gets TResponse as its state argument instead of capturing it. A
		// request type R implementing IRequest<string> yields HandlerWrapper<R, string>. Under
		// contention GetOrAdd may run the factory more than once, and since wrappers hold no state
		// that is harmless.
		var wrapper = (HandlerWrapper<TResponse>)Wrappers.GetOrAdd(request.GetType(), static (requestType, responseType) =>
		{
			var wrapperType = typeof(HandlerWrapper<,>).MakeGenericType(requestType, responseType);
			return (HandlerWrapperBase)Activator.CreateInstance(wrapperType)!;
		}, typeof(TResponse));

		return wrapper.Handle(request, _serviceProvider, cancellationToken);
	}

	public Task Send(IRequest request, CancellationToken cancellationToken = default)
	{
		// Requests without a response go through the generic path with Unit as the response, and
		// the Unit result is dropped.
		return Send<Unit>(request, cancellationToken);
	}

	private abstract class HandlerWrapperBase
	{
		protected HandlerWrapperBase() { }
	}

	private abstract class HandlerWrapper<TResponse> : HandlerWrapperBase
	{
		public abstract Task<TResponse> Handle(IRequest<TResponse> request, IServiceProvider serviceProvider, CancellationToken cancellationToken);
	}

	private sealed class HandlerWrapper<TRequest, TResponse> : HandlerWrapper<TResponse>
		where TRequest : IRequest<TResponse>
	{
		public override Task<TResponse> Handle(IRequest<TResponse> request, IServiceProvider serviceProvider, CancellationToken cancellationToken)
		{
			// GetRequiredService throws if no handler is registered for this exact request and
			// response pair.
			var handler = serviceProvider.GetRequiredService<IRequestHandler<TRequest, TResponse>>();
			return handler.Handle((TRequest)request, cancellationToken);
		}
	}
}
