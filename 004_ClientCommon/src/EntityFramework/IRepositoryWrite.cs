/*
 * Contract for writing auditable entities: insert or update one record, remove one record, or
 * remove them all.
 */
using Client.Common.EntityFramework.Entities;

namespace Client.Common.EntityFramework;

public interface IRepositoryWrite<in T>
    where T : BaseAuditableEntity
{
    public Task UpsertAsync(T record);

    public Task RemoveAsync(T record);

    public Task RemoveAllAsync();
}
