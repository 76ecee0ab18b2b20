/*
 * Fluent front end to a ChainHandlerFactory. Link resolves a handler of the given type and passes
 * it to the factory's AddLink. GetLinks and RunChain forward straight to the factory.
 */
using LanvoTec.Patterns.Chain;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Patterns.Chain
{
    public class ChainBuilder<T> where T : ChainContext
    {
        private readonly ChainHandlerFactory<T> _factory;

        public ChainBuilder(ChainHandlerFactory<T> factory)
        {
            _factory = factory;
        }

        public ChainBuilder<T> Link<TNewHandler>()
            where TNewHandler : ChainHandler<T>
        {
            var newHandler = _factory.Resolve<TNewHandler>();
            _factory.AddLink(newHandler);
            // The returned builder shares this factory, so links added through every builder
            // accumulate together.
            return new ChainBuilder<T>(_factory);
        }

        public IEnumerable<System.Type> GetLinks()
        {
            return _factory.GetLinks();
        }

        public Task RunChain(T context, CancellationToken cancellationToken = default)
        {
            return _factory.Run(context, cancellationToken);
        }
    }
}
