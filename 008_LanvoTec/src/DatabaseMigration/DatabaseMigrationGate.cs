using System.Threading;

using Microsoft.EntityFrameworkCore;

namespace LanvoTec.DatabaseMigration
{
    /// <summary>
    /// Singleton per context type that holds back database connections until migrations for that
    /// context have been applied once; after success it stays open for the process lifetime.
    /// </summary>
    public sealed class DatabaseMigrationGate<TContext> where TContext : DbContext
    {
        /// <summary>
        /// Continuations run asynchronously so callers of SetCompleted do not run waiting
        /// connection openers inline on their own thread.
        /// </summary>
        private readonly TaskCompletionSource _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Static and async-local: the flag flows only into code awaited from the flow that set it,
        /// so the migration itself is never held by its own gate.
        /// </summary>
        private static readonly AsyncLocal<bool> _isMigrationFlow = new();
        /// <summary>
        /// A canceled gate is not counted as completed, so after cancellation MustWait stays true
        /// and waiters get a canceled task.
        /// </summary>
        public bool IsCompleted => _completion.Task.IsCompletedSuccessfully;

        /// <summary>
        ///     Wait for the complete migration to become available.
        /// </summary>
        /// <returns>A Task completing once the migration is completed, or cancelled otherwise</returns>
        public Task WaitAsync(CancellationToken cancellationToken = default)
            => _completion.Task.WaitAsync(cancellationToken);

        /// <summary>
        ///     Check whether this connection's flow has to wait for a migration/data retrieval to complete before continuing.
        /// </summary>
        /// <returns>True if we are not the migration or the startup flow and the migration hasn't completed yet.</returns>
        internal bool MustWait => !IsCompleted && !_isMigrationFlow.Value;

        internal static void MarkCurrentFlowAsMigration() =>
            // This will only affect the async flow in which this method
            // was called from: migration
            _isMigrationFlow.Value = true;

        /// <summary>
        /// TrySet so a completion after cancellation, or a second call, is ignored instead of
        /// throwing.
        /// </summary>
        internal void SetCompleted() => _completion.TrySetResult();
        internal void SetCanceled() => _completion.TrySetCanceled();
    }
}
