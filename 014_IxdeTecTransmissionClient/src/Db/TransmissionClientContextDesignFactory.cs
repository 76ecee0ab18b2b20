/*
 * Builds the context for EF Core design-time tooling, such as migrations, over a SQLite file named
 * relative to the working directory.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace IxdeTec.Transmission.Client.Db
{
    public class TransmissionClientContextDesignFactory : IDesignTimeDbContextFactory<TransmissionClientContext>
    {
        public TransmissionClientContext CreateDbContext(string[] args)
        {
            var builder = new DbContextOptionsBuilder<TransmissionClientContext>().UseSqlite(InitializeSQLiteConnection());

            return new TransmissionClientContext(builder.Options);
        }

        private static SqliteConnection InitializeSQLiteConnection()
        {
            const string connectionString = "Data Source=TransmissionClient.sqlite3";
            var connection = new SqliteConnection(connectionString);

            // The connection is opened before it is given to UseSqlite, and EF does not close a
            // connection it did not open, so it stays open for the context's lifetime.
            connection.Open();

            return connection;
        }
    }
}
