/*
 * Defines the Entity Framework Core context for a SQLite store of configs, the client token,
 * installation data, service versions, updates, version orders, status reports and rotating keys.
 * OnModelCreating adds the entity mappings. InitializeSQLiteConnection opens the connection that
 * the nested design-time factory hands to UseSqlite, so EF tooling can build a context without the
 * application host.
 */
using System.Data.Common;
using LanvoTec.Client.API.Infrastructure.EntityConfigurations;
using LanvoTec.Client.API.Infrastructure.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace LanvoTec.Client.API.Infrastructure;

public class ConfigContext : DbContext
{
    public ConfigContext(DbContextOptions options) : base(options)
    {
    }

    public DbSet<Config> Configs { get; set; }
    public DbSet<ClientToken> Token { get; set; }
    public DbSet<Installation> Installation { get; set; }
    public DbSet<ServiceVersion> ServiceVersions { get; set; }
    public DbSet<Update> Updates { get; set; }
    public DbSet<ServiceVersionOrder> ServiceVersionOrders { get; set; }
    public DbSet<StatusReport> StatusReports { get; set; }
    public DbSet<RotatingKey> RotatingKeys { get; set; }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.ApplyConfiguration(new ServiceReportEntityConfiguration());

        // The Guid is stored as its 16-byte array form. new Guid(byte[]) reverses ToByteArray, so
        // values round-trip exactly.
        builder.Entity<ServiceVersionOrder>().Property(x => x.ServiceVersionOrderId)
            .HasConversion(g => g.ToByteArray(), b => new Guid(b));

        // Type is stored as the enum member's name. Renaming a member therefore changes what is
        // written, and rows holding the old name no longer match it.
        builder.Entity<RotatingKey>().Property(x => x.Type).HasConversion<string>();

        base.OnModelCreating(builder);
    }


    /// <summary>
    /// Returns a connection that is already open, and the caller owns it. With the default argument
    /// the file name is relative, so it resolves against the process working directory. SQLite
    /// creates the file if it is absent.
    /// </summary>
    public static SqliteConnection InitializeSQLiteConnection(string newDBName = "LanvoTecClientStore.sqlite3")
    {
        var connectionString = $"Data Source={newDBName}";
        var connection = new SqliteConnection(connectionString);
        connection.Open();

        return connection;
    }

    public class NotificationContextDesignFactory : IDesignTimeDbContextFactory<ConfigContext>
    {
        public ConfigContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<ConfigContext>().UseSqlite(
                InitializeSQLiteConnection(),
                null);

            return new ConfigContext(optionsBuilder.Options);
        }
    }
}
