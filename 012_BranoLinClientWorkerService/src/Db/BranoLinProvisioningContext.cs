/*
 * Sets up the Entity Framework Core context over the two provisioning tables, plus a factory that
 * builds the context for the EF Core design-time tools. The context applies every entity
 * configuration class found in its own assembly when the model is built, so the column mappings
 * live in those classes. The factory supplies a SQLite file as the connection.
 */
using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace BranoLin.Client.Worker.Service.Db;

public class BranoLinProvisioningContext : DbContext
{
    #region Tables

    public DbSet<AccountToBeProvisionedEntity> AccountToBeProvisionedEntities => Set<AccountToBeProvisionedEntity>();
    public DbSet<AdProvisioningConfigurationEntity> AdProvisioningConfigurations => Set<AdProvisioningConfigurationEntity>();

    #endregion
    public BranoLinProvisioningContext(DbContextOptions options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Scans this assembly for IEntityTypeConfiguration implementations, such as the JSON and
        // owned-type mappings, and applies them to the model.
        builder.ApplyConfigurationsFromAssembly(typeof(BranoLinProvisioningContext).Assembly);
        base.OnModelCreating(builder);
    }
}

/// <summary>
/// Used to build the design-time factory.
/// </summary>
public class BranoLinProvisioningContextDesignFactory : IDesignTimeDbContextFactory<BranoLinProvisioningContext>
{
    public BranoLinProvisioningContext CreateDbContext(string[] args)
    {
        var builder = new DbContextOptionsBuilder<BranoLinProvisioningContext>().UseSqlite(InitializeSQLiteConnection());

        return new BranoLinProvisioningContext(builder.Options);
    }

    private static Microsoft.Data.Sqlite.SqliteConnection InitializeSQLiteConnection()
    {
        // The relative file name resolves against the process's current working directory.
        var connectionString = $"Data Source=BranoLin.Provisioning.sqlite3";
        var con = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);

        con.Open();
        return con;
    }
}
