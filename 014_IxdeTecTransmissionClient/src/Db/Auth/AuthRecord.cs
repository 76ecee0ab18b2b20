/*
 * Persists a token string as an auditable entity in the local database.
 */
using Client.Common.EntityFramework.Entities;

namespace IxdeTec.Transmission.Client.Db.Auth;

public class AuthRecord : BaseAuditableEntity
{
    public string Token { get; set; }
}
