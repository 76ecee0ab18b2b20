/*
 * Stamps audit times on every tracked auditable entity just before a save, for both the
 * synchronous and the asynchronous SaveChanges. All entries in one save share a single UTC
 * timestamp, so a newly added entity gets equal created and last-updated times.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using BranoLin.Client.Common.Entities;

namespace BranoLin.Client.Worker.Service.Db.Interceptors;

public class AuditableEntitySaveChangesInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        UpdateEntities(eventData.Context);

        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        UpdateEntities(eventData.Context);

        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void UpdateEntities(DbContext? context)
    {
        // Without a context there is nothing tracked to stamp, so the save goes on unchanged.
        if (context == null) return;

        var utcNow = DateTimeOffset.UtcNow;

        foreach (var entry in context.ChangeTracker.Entries<BaseAuditableEntity>())
        {
            if (entry.State == EntityState.Added)
            {
                entry.Entity.CreatedAt = utcNow;
            }
            
            // An edit to an owned value, such as a configuration's connection settings, is tracked
            // on the owned entry while the owner stays Unchanged. Checking owned references lets
            // such an edit still update the owner's LastUpdatedAt.
            if (entry.State is EntityState.Added or EntityState.Modified ||
                entry.References.Any(r =>
                    r.TargetEntry != null &&
                    r.TargetEntry.Metadata.IsOwned() &&
                    (r.TargetEntry.State is EntityState.Added or EntityState.Modified)))
            {
                entry.Entity.LastUpdatedAt = utcNow;
            }
        }
    }
}
