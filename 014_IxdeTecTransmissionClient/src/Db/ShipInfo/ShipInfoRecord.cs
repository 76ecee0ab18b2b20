/*
 * Persists a data directory path as an auditable local database entity.
 */
using Client.Common.EntityFramework.Entities;

namespace IxdeTec.Transmission.Client.Db.ShipInfo;

public class ShipInfoRecord : BaseAuditableEntity
{
    public string DataDir { get; set; }
}
