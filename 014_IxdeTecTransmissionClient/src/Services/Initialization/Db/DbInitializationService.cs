/*
 * Seeds the local database on first run with an auth token and the ship's data directory. Any
 * existing AuthRecord makes later calls return early. A static semaphore serializes concurrent
 * calls across all instances, so only one can seed the data.
 */
#region Using Directives

using IxdeTec.Transmission.Client.Db;
using IxdeTec.Transmission.Client.Db.Auth;
using IxdeTec.Transmission.Client.Db.ShipInfo;
using IxdeTec.Transmission.Client.Services.ShipInternal.ShipService;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
#endregion
namespace IxdeTec.Transmission.Client.Services.Initialization.Db
{
	public class DbInitializationService(
		TransmissionClientContext transmissionClientContext,
		IShipService shipService,
		ILanvoTecClientService dpClientService,
		ILogger<DbInitializationService> logger) : IDbInitializationService
	{
		#region Fields

		/// <summary>
		/// Static, so the lock is shared by every instance of the service.
		/// </summary>
		private static readonly SemaphoreSlim _semaphore = new(1);

		#endregion

		#region Methods

		public async Task InitializeAsync()
		{
			await _semaphore.WaitAsync();
			try
			{
				var alreadyInitialized = await DbAlreadyInitialized();
				// Any auth record at all counts as initialized.
				if (alreadyInitialized) return;

				var shipInfo = await shipService.GetShipInfoAsync();

				var token = await dpClientService.GetToken(true);

				await PerformInitializationTransaction(shipInfo, token);

				logger.LogInformation("[{ClassName}] Database successfully initialized", nameof(DbInitializationService));
			}
			finally
			{
				// Released in finally so a failed run does not block later attempts; no auth
				// record was saved, so the next call tries again.
				_semaphore.Release();
			}
		}

		private async Task<bool> DbAlreadyInitialized()
		{
			return await transmissionClientContext.AuthRecords.AnyAsync();
		}
		private async Task PerformInitializationTransaction(ShipInfo shipInfo, string token)
		{
			await transmissionClientContext.AuthRecords.AddAsync(new AuthRecord
			{
				Id = Guid.NewGuid(),
				Token = token
			});

			await transmissionClientContext.ShipInfoRecords.AddAsync(new ShipInfoRecord
			{
				DataDir = shipInfo.DataDir
			});

			// One SaveChangesAsync call commits both added records together.
			await transmissionClientContext.SaveChangesAsync();
		}
		#endregion
	}
}
