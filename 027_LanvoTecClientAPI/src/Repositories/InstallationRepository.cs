/*
 * Reads and changes the single installation record held in ConfigContext, together with its
 * service versions, rotating keys and related token and config rows. Most methods first load the
 * record through GetInstallation, which eagerly includes Services and RotatingKeys. They then edit
 * the tracked entities and persist them with one SaveChangesAsync call. GetInstallation also
 * resets a store holding several installation rows: it wipes the related tables and returns null,
 * which the mutating methods turn into a NullReferenceException. Flags such as
 * PublicKeySentToServer, Reported and RuntimeReported are set false when their data changes and
 * set true by separate methods.
 */
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Model;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Repositories
{
    public class InstallationRepository
    {
        /// <summary>
        /// Shared by every method; entities loaded through it stay tracked, so property edits on
        /// them are written by the next SaveChangesAsync.
        /// </summary>
        private readonly ConfigContext _context;

        public InstallationRepository(ConfigContext context)
        {
            _context = context;
        }

        public async Task<Installation?> GetInstallation()
        {
            try
            {
                // SingleOrDefaultAsync returns null for an empty table and throws
                // InvalidOperationException for two or more rows, which the catch handles;
                // Services and RotatingKeys are loaded with the record so callers can search and
                // edit them in memory.
                var installation = await
                        _context.Installation
                        .Include(i => i.Services)
                        .Include(i => i.RotatingKeys)
                        .SingleOrDefaultAsync();
                return installation;
            }
            catch (InvalidOperationException ex)
            {
                // Always clear data in the database and return a null reference, this way the post_install can
                // be started again and repair actions can be triggered
                _context.Installation.RemoveRange(await _context.Installation.ToArrayAsync());
                _context.Configs.RemoveRange(await _context.Configs.ToArrayAsync());
                _context.Token.RemoveRange(await _context.Token.ToArrayAsync());
                _context.RotatingKeys.RemoveRange(await _context.RotatingKeys.ToArrayAsync());
                // The removals are only queued on the context until this save, which deletes them
                // together.
                await _context.SaveChangesAsync();
                return null;
            }
        }

        public async Task SetInstallationId(Guid installationId)
        {
            // Throws NullReferenceException when no installation exists, including right after
            // GetInstallation has wiped duplicate rows; the other mutating methods follow the same
            // pattern.
            Installation installation = await GetInstallation() ?? throw new NullReferenceException();
            installation.InstallationId = installationId;
            await _context.SaveChangesAsync();
        }

        public async Task ChangeInstallation(ChangeInstallationDto changeInstallationDto)
        {
            Installation installation = await GetInstallation() ?? throw new NullReferenceException();
            installation.BlobStorageLocation = changeInstallationDto.BlobStorageLocation;
            // Name is overwritten even when the DTO's Name is null, which clears any stored name.
            installation.Name = changeInstallationDto.Name;
            await _context.SaveChangesAsync();
        }

        public async Task SetInstallation(Installation installation)
        {
            // The old record's service versions, rotating keys and token go with it
            _context.ServiceVersions.RemoveRange(await _context.ServiceVersions.ToArrayAsync());
            _context.RotatingKeys.RemoveRange(await _context.RotatingKeys.ToArrayAsync());
            _context.Token.RemoveRange(await _context.Token.ToArrayAsync());
            _context.Installation.RemoveRange(await _context.Installation.ToArrayAsync());
            // The new record is added in the same save as the deletions, so after a successful
            // call it is the only installation row.
            await _context.Installation.AddAsync(installation);
            await _context.SaveChangesAsync();
        }

        public async Task<IEnumerable<ServiceVersion>> GetServices()
        {
            Installation? installation = await GetInstallation();
            // Needs an existing installation, because with none the null-forgiving dereference
            // throws NullReferenceException; a null Services collection becomes an empty list.
            return installation!.Services ?? new List<ServiceVersion>();
        }

        public async Task<ServiceVersion?> GetService(string serviceName)
        {
            Installation? installation = await GetInstallation();
            // As in GetServices, a missing installation throws; a null Services collection yields
            // null, as does a name with no match.
            if (installation!.Services == null)
            {
                return null;
            }
            // Matching runs in memory on the already loaded list with ordinal, case-sensitive
            // string equality and returns the first match.
            return installation!.Services.FirstOrDefault(o => o.ServiceName == serviceName);
        }

        public async Task<bool> DeleteServiceInformation(string serviceName)
        {
            Installation installation = await GetInstallation() ?? throw new NullReferenceException();
            var service = installation.Services.FirstOrDefault(o => o.ServiceName == serviceName);
            // An unknown name returns false without saving anything.
            if (service == null)
            {
                return false;
            }
            // Removing the entity from the tracked navigation collection lets EF Core delete or
            // detach the row on save, depending on how the relationship is configured.
            installation.Services.Remove(service);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task SetPublicKeySentToServer()
        {
            Installation installation = await GetInstallation() ?? throw new NullReferenceException();
            installation.PublicKeySentToServer = true;
            await _context.SaveChangesAsync();
        }

        internal async Task SetKeys(string publicKey, string privateKey)
        {
            Installation installation = (await GetInstallation() ?? throw new NullReferenceException())!;
            installation.PublicKey = publicKey;
            installation.PrivateKey = privateKey;
            // A new key pair therefore starts as not sent and stays that way until
            // SetPublicKeySentToServer is called.
            installation.PublicKeySentToServer = false;
            await _context.SaveChangesAsync();
        }

        public async Task SetRotatingPublicKeySentToServer(Guid rotatingKeyId)
        {
            Installation installation = await GetInstallation() ?? throw new NullReferenceException();
            // Searches only this installation's loaded rotating keys; an unknown id throws
            // NullReferenceException and nothing is saved.
            RotatingKey rotatingKey = installation.RotatingKeys.FirstOrDefault(x => x.Id == rotatingKeyId) ?? throw new NullReferenceException();
            rotatingKey.PublicKeySentToServer = true;
            await _context.SaveChangesAsync();
        }

        public async Task<RotatingKey> AddRotatingKey(string rotatingPrivateKey, string rotatingPublicKey, RotatingKeyType rotatingKeyType)
        {
            Installation? installation = await GetInstallation() ?? throw new NullReferenceException();

            // Before adding the new rotating key, mark the current key as previous and delete all older keys
            if (_context.RotatingKeys.Any())
            {
                // The newest key by CreatedAt counts as current. Example: with keys A at t1 and B
                // at t2 (t1 < t2), B is flagged as previous and A is deleted, so after the new key
                // C is added the table holds B and C.
                var currentRotatingKey = _context.RotatingKeys.OrderBy(r => r.CreatedAt).LastOrDefault();
                if (currentRotatingKey != null)
                {
                    currentRotatingKey.IsPreviousRotatingKey = true;

                    _context.RotatingKeys.RemoveRange(
                        await _context.RotatingKeys.Where(x => x.Id != currentRotatingKey.Id).ToArrayAsync());
                }
            }

            // CreatedAt is set in UTC so that the next call picks this key as the newest.
            var rotatingKeyEntity = new RotatingKey
            {
                PrivateKey = rotatingPrivateKey,
                PublicKey = rotatingPublicKey,
                Type = rotatingKeyType,
                CreatedAt = DateTime.UtcNow
            };

            installation.RotatingKeys.Add(rotatingKeyEntity);
            await _context.SaveChangesAsync();
            // The entity has already been saved when it is returned, so any store-generated Id is
            // filled in and can be passed to SetRotatingPublicKeySentToServer.
            return rotatingKeyEntity;
        }

        public async Task<bool> UpdateServiceVersion(string serviceName, string version, string assemblyProductVersion)
        {
            Installation installation = await GetInstallation() ?? throw new NullReferenceException();

            var service = installation.Services.FirstOrDefault(o => o.ServiceName == serviceName);
            // An unknown service name creates a new entry, marked unreported and attached to the
            // installation.
            if (service == null)
            {
                service = new ServiceVersion
                {
                    Installation = installation,
                    ServiceName = serviceName,
                    Reported = false,
                };
                installation.Services.Add(service);
            }

            // When both version strings already match, the method returns false without saving, so
            // Reported and LastUpdated keep their values.
            if (service.Version == version && service.AssemblyProductVersion == assemblyProductVersion)
            {
                return false;
            }

            service.LastUpdated = DateTime.UtcNow;
            service.Version = version;
            // Any change clears Reported, so SetServiceVersionReported has to run again for the
            // new version.
            service.Reported = false;
            service.AssemblyProductVersion = assemblyProductVersion;

            await _context.SaveChangesAsync();
            return true;
        }

        public async Task SetServiceVersionReported(string serviceName, string version)
        {
            Installation installation = await GetInstallation() ?? throw new NullReferenceException();

            var service = installation.Services.FirstOrDefault(o => o.ServiceName == serviceName);
            if (service == null)
            {
                // Unlike UpdateServiceVersion, an unknown service name throws here instead of
                // creating an entry.
                throw new NullReferenceException();
            }
            service.Reported = true;
            await _context.SaveChangesAsync();
        }

        // Returns true if any of the stored runtime information has changed
        public async Task<bool> UpdateRuntimeOsInformation(string osType, string osName, string osArch, string? osProductName)
        {
            Installation installation = await GetInstallation() ?? throw new NullReferenceException();

            installation.OsType = osType;
            installation.OsDescription = osName;
            installation.OsArch = osArch;
            installation.RuntimeReported = false;
            installation.OsProductName = osProductName;
            // EF Core marks a property modified only when the new value differs from the loaded
            // one. Example: if RuntimeReported is already false and all four OS values are
            // unchanged, 0 rows are saved and the result is false. If SetRuntimeReported has run,
            // resetting RuntimeReported alone changes the row and the result is true.
            var rowsUpdated = await _context.SaveChangesAsync();

            return rowsUpdated > 0;
        }

        public async Task SetRuntimeReported()
        {
            Installation? installation = await GetInstallation() ?? throw new NullReferenceException();
            // UpdateRuntimeOsInformation sets this flag back to false on its next call.
            installation.RuntimeReported = true;
            await _context.SaveChangesAsync();
        }

        public string GetComputerHostname()
        {
            try
            {
                // An empty host string resolves the local host and returns its host name; any
                // exception, such as a resolution failure, falls back to the local machine name,
                // and the database is not touched.
                return Dns.GetHostEntry("").HostName;
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        }
    }
}
