/*
 * Gives generic read and write access to one entity set of the client context for any auditable
 * entity. Every write method saves changes at once. Upsert picks between update and insert by
 * looking up the record's Id with an untracked query.
 */
using Client.Common.EntityFramework;
using Client.Common.EntityFramework.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Db;

// Handles persistence of local data
public class Repository<T>(
    TransmissionClientContext transmissionClientContext,
    ILogger<Repository<T>> logger
) : IRepositoryRead<T>, IRepositoryWrite<T>
    where T : BaseAuditableEntity
{
    private readonly DbSet<T> _set = transmissionClientContext.Set<T>();

    public bool IsEmpty() => !_set.Any();

    public Task<T> GetFirstAsync()
    {
        if (IsEmpty())
        {
            logger.LogWarning("[{ClassName}] Trying to get record from empty db", "Repository");
            // Reading from an empty set is an error, not a null result.
            throw new ArgumentOutOfRangeException("Repository is empty");
        }

        return _set.OrderByDescending(x => x).FirstOrDefaultAsync();
    }

    public async Task<T[]> GetWhereAsync(System.Linq.Expressions.Expression<Func<T, bool>> whereClause)
    {
        var list = await _set.Where(whereClause).ToArrayAsync();

        return list;
    }

    public async Task<T[]> GetAllAsync()
    {
        // Results are untracked, so changing them has no effect on the database unless they are
        // passed back through a write method.
        var list = await _set.AsNoTracking().ToArrayAsync();

        return list;
    }

    public async Task UpsertAsync(T record)
    {
        // The lookup is untracked, so Update can attach the caller's instance without clashing
        // with a tracked copy that has the same key.
        var existing = await GetByIdAsync(record.Id);
        var exists = existing is not null;

        if (exists)
        {
            _set.Update(record);
        }
        else
        {
            await _set.AddAsync(record);
        }

        await transmissionClientContext.SaveChangesAsync();
    }

    public async Task RemoveAsync(T record)
    {
        _set.Remove(record);

        await transmissionClientContext.SaveChangesAsync();
    }

    public async Task RemoveAllAsync()
    {
        // Loads every row into the tracker and marks it deleted, so the cost grows with the table
        // size.
        _set.RemoveRange(_set);

        await transmissionClientContext.SaveChangesAsync();
    }

    private Task<T> GetByIdAsync(Guid id) => _set.AsNoTracking().OrderByDescending(x => x).FirstOrDefaultAsync(x => x.Id == id);
}
