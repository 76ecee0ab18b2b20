using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Text.Json;

namespace BranoLin.Client.Worker.Service.Db.EntityConfiguration;

public partial class AccountToBeProvisionedEntityConfiguration : IEntityTypeConfiguration<AccountToBeProvisionedEntity>
{
    /// <summary>
    /// Default general JSON rules, used to store collection properties as text columns.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General);
}
