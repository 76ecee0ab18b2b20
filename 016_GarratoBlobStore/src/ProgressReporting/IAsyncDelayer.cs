/*
 * Abstraction over an asynchronous wait, so the delay in TimedProgressReporter can be replaced.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.BlobStore.ProgressReporting;

public interface IAsyncDelayer
{
    Task Delay(TimeSpan delay, CancellationToken cancellationToken); 
}
