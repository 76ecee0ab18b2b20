using System.Data.Common;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace LanvoTec.DatabaseMigration
{
    /// <summary>
    ///     An <see cref="DbConnectionInterceptor" /> that will let connection flows wait
    ///     until applying a migration is completed.
    /// </summary>
    /// <typeparam name="TContext">
    ///     The context type for which migration this interceptor should do nothing and wait
    ///     instead.
    /// </typeparam>
    public sealed class WaitForDatabaseMigrationInterceptor<TContext>
        (DatabaseMigrationGate<TContext> gate)
        : DbConnectionInterceptor
        where TContext : DbContext
    {
        /// <summary>
        /// Synchronous opens block the calling thread until migration finishes; with no
        /// cancellation token they can only be released by completion or by gate cancellation,
        /// which then throws.
        /// </summary>
        public override InterceptionResult ConnectionOpening(
            DbConnection connection, ConnectionEventData eventData,
            InterceptionResult result)
        {
            if (gate.MustWait)
            {
                gate.WaitAsync().GetAwaiter().GetResult();
            }

            return result;
        }

        /// <summary>
        /// Async opens await the gate; cancelling the caller's token abandons the wait without
        /// affecting the gate.
        /// </summary>
        public override async ValueTask<InterceptionResult> ConnectionOpeningAsync(
            DbConnection connection, ConnectionEventData eventData,
            InterceptionResult result,
            CancellationToken cancellationToken = default)
        {
            if (gate.MustWait)
            {
                await gate.WaitAsync(cancellationToken);
            }

            return result;
        }
    }
}
