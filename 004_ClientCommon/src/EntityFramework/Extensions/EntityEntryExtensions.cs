using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Client.Common.EntityFramework.Extensions;

/// <summary>
/// Collection of extensions for <see cref="EntityEntry"/> class.
/// </summary>
public static class EntityEntryExtensions
{
    /// <summary>
    /// Static extension that determines whether entity has changed owned entities.
    /// <note>Owned entities are ignored by default when making a change.</note>
    /// </summary>
    /// <param name="entry">Entry to check.</param>
    /// <returns>True if any owned entity is added or modified, false otherwise.</returns>
    public static bool HasChangedOwnedEntities(this EntityEntry entry)
    {
        // Only reference navigations are checked, so owned collections never count. Deleted owned
        // entries also return false.
        return entry.References.Any(r =>
            r.TargetEntry != null
            && r.TargetEntry.Metadata.IsOwned()
            && r.TargetEntry.State is EntityState.Added or EntityState.Modified);
    }
}
