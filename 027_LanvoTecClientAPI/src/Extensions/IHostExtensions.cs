/*
 * Applies any pending Entity Framework Core migrations for the context type `TContext`. It
 * resolves the context and a logger from a fresh DI scope that is disposed when the method
 * returns. If migration throws, it is tried up to two more times, after waiting 1 s and then 2 s.
 * If the third attempt also fails, the exception is only logged, so the caller carries on with the
 * schema unmigrated.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polly;

namespace LanvoTec.Client.API.Extensions
{
  public static class IHostExtensions
  {
    public static async Task MigrateDbContext<TContext>(this IHost host) where TContext : DbContext
    {
      using var scope = host.Services.CreateScope();
      var services = scope.ServiceProvider;

      var context = services.GetService<TContext>();
      var logger = services.GetRequiredService<ILogger<TContext>>();

      try
      {
        logger.LogInformation("Migrating database associated with context " + typeof(TContext).Name);
        
        var retry = Polly.Policy.Handle<Exception>().WaitAndRetryAsync(new[]
        {
          TimeSpan.FromSeconds(1),
          TimeSpan.FromSeconds(2)
        });

        await retry.ExecuteAsync(async () =>
        {
          await context.Database.MigrateAsync();
        });
        
        logger.LogInformation("Migrated database associated with context " + typeof(TContext).Name);
      }
      catch (Exception e)
      {
        // The exception is swallowed rather than rethrown, so this call never faults the host's
        // startup.
        logger.LogError(e, "An error occurred while migrating the database used on context " + typeof(TContext).Name);
      }
    }
  }
}
