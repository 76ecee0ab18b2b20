using System.Linq.Expressions;
using Client.Common.EntityFramework.Entities;

namespace Client.Common.EntityFramework;

/// <summary>
/// Read operations for auditable entities only, as required by the type constraint.
/// </summary>
public interface IRepositoryRead<T>
    where T : BaseAuditableEntity
{
    /// <summary>
    ///     Checks whether the <see cref="DbTable" /> is empty.
    /// </summary>
    /// <returns>True if is empty, false otherwise.</returns>
    public bool IsEmpty();

    /// <summary>
    ///     Gets an entity from the database.
    /// </summary>
    /// <returns>The <see cref="Task" /> object that represents the asynchronous operation.</returns>
    public Task<T> GetFirstAsync();

    /// <summary>
    ///     Gets all entries from the database matching the provided predicate
    /// </summary>
    /// <param name="whereClause">Predicate to filter entries</param>
    /// <returns>The <see cref="Task" /> object that represents the asynchronous operation.</returns>
    public Task<T[]> GetWhereAsync(Expression<Func<T, bool>> whereClause);

    
    /// <summary>
    /// Returns every entry as an array; an empty table gives an empty array.
    /// </summary>
    public Task<T[]> GetAllAsync();
}
