using IxdeTec.Ship.API.Hubs;
using IxdeTec.Ship.API.Services.AuditEvent;
using IxdeTec.Ship.API.Services.AuditEvent.Types;
using IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Commands;
using IxdeTec.Ship.Application.Domain.NetworkControl.Gateway.Queries;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Gateway;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Services.NetworkControl;
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace IxdeTec.Ship.API.Background;

/// <summary>
/// Background loop that pings every gateway Network Control reports, syncs approval and online
/// state between the local store and Network Control, and keeps at least one gateway enabled.
/// </summary>
public class NetworkControlGatewayWorker : BackgroundService
{
	private readonly ILogger<NetworkControlGatewayWorker> _logger;
	private readonly IServiceProvider _serviceProvider;
	private readonly IHubContext<NotificationHub> _hubContext;

	// How long to wait before retrying when Network Control is disabled on the vessel.
	// This worker polls Network Control every 60s by default, so a short retry interval
	// lets it resume quickly once Network Control gets enabled.
	private const int _networkControlDisabledRetryDelay = 5000; // 5 seconds
	private readonly int _delay = 60000; // A minute default in ms
	/// <summary>
	/// Cleared only after a pass that read both gateway lists; until then every tested gateway
	/// sends an audit event even if its online state is unchanged.
	/// </summary>
	private bool _firstRun = true; // Keeps track of if this is first run

	public NetworkControlGatewayWorker(ILogger<NetworkControlGatewayWorker> logger, IServiceProvider serviceProvider, IHubContext<NotificationHub> hubContext)
	{
		_logger = logger;
		_serviceProvider = serviceProvider;
		_hubContext = hubContext;

		IConfiguration config = _serviceProvider.GetRequiredService<IConfiguration>();
		int? delayValue = config.GetValue<int?>("NetworkControl:Ping:IntervalMs"); // How often to ping gateway and compare its status

		// A missing key keeps the 60000 ms default; the value is read once, so a change needs a
		// restart.
		_delay = delayValue ?? _delay;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				// Check if Network Control is enabled
				await using (AsyncServiceScope scope = _serviceProvider.CreateAsyncScope())
				{
					var ncClient = scope.ServiceProvider.GetRequiredService<INetworkControlClient>();
					var (isEnabled, _) = await ncClient.IsEnabledAsync(stoppingToken);

					if (!isEnabled)
					{
						// Retry quickly while disabled so worker can resume right after enablement.
						await Task.Delay(_networkControlDisabledRetryDelay, stoppingToken);
						// Skips the 60s delay at the loop end, so a disabled Network Control is
						// rechecked every 5 seconds.
						continue;
					}
				}

				_logger.LogInformation("[{ClassName}] Started gateway connectivity test at: {Time}", GetType().Name, DateTimeOffset.Now);

				// Test gateways and update db
				var success = await DoWorkAsync(stoppingToken);

				// A pass that returned false keeps first-run behaviour for the next pass as well.
				if (success && _firstRun)
				{
					_firstRun = false; // First run is complete			
				}

				_logger.LogInformation("[{ClassName}] Finished gateway connectivity test at: {Time}", GetType().Name, DateTimeOffset.Now);
			}
			catch (TaskCanceledException)
			{
				_logger.LogInformation("[{ClassName}] Stopping background service.", GetType().Name);
				break;
			}
			catch (Exception ex)
			{
				// Any other failure is logged and the loop continues after the normal delay, so
				// one bad pass never stops the worker.
				_logger.LogError(ex, "[{ClassName}] Unexpected error occurred", GetType().Name);
			}

			// Cancellation here throws TaskCanceledException outside the try, which ends
			// ExecuteAsync.
			await Task.Delay(_delay, stoppingToken);
		}
	}

	// Keep it simple, just log
	public override async Task StartAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("[{ClassName}] Service is starting.", GetType().Name);
		await base.StartAsync(cancellationToken);
	}

	public override async Task StopAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("[{ClassName}] Service is stopping.", GetType().Name);
		await base.StopAsync(cancellationToken);
	}

	/// <summary>
	/// Returns false when either gateway list cannot be read, which also leaves the first-run flag
	/// set.
	/// </summary>
	private async Task<bool> DoWorkAsync(CancellationToken stoppingToken)
	{
		await using AsyncServiceScope scope = _serviceProvider.CreateAsyncScope();
		IMediator mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
		INetworkControlClient ncClient = scope.ServiceProvider.GetRequiredService<INetworkControlClient>();
		IGatewayConnectivityTester gwTester = scope.ServiceProvider.GetRequiredService<IGatewayConnectivityTester>();
		IAuditEventSenderService auditEventSender = scope.ServiceProvider.GetRequiredService<IAuditEventSenderService>();

		try
		{
			// Get all gateways from the database state
			var (dbGateways, dbError) = await mediator.Send(new GetNetworkControlGateways(), stoppingToken);

			if (dbError is not null)
			{
				_logger.LogError("Error while getting gateways with state: {ErrorMsg}", dbError.Message);
				return false;
			}

			// Get all gateways from the Network Control
			var (ncGateways, ncError) = await ncClient.ListGatewaysAsync(stoppingToken);

			if (ncError is not null)
			{
				_logger.LogError("Error while getting gateways from Network Control: {ErrorMsg}", ncError.Message);
				return false;
			}

			// Test and update gateway states
			await TestAndUpdateGatewayStates(mediator, gwTester, dbGateways, ncGateways, auditEventSender, stoppingToken);

			return true;
		}
		catch (TaskCanceledException)
		{
			// Don't catch exception, let ExecuteAsync handle graceful shutdown
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "[{ClassName}]: Error while executing NetworkControlGatewayWorker", nameof(NetworkControlGatewayWorker));
			return false;
		}
	}

	// Test if gateways are online and update their state in the database
	private async Task TestAndUpdateGatewayStates(IMediator mediator,
					   IGatewayConnectivityTester gwTester,
					   IEnumerable<NCGatewayDto> dbGateways,
					   IEnumerable<NetworkControlListGatewaysResponseDto> ncGateways,
					   IAuditEventSenderService auditEventSender,
					   CancellationToken stoppingToken)
	{
		// Get the enabled gateway with the lowest priority to know when to keep it enabled no matter it's online status
		var lowestPriorityGw = dbGateways
			.Where(g => g.AllowAutoTest == true &&
						(g.Overridden != true || g.Approved == true))
			.OrderBy(g => g.Priority)
			.LastOrDefault();

		// Keep list of enabled ips to know when to keep the lowest priority gateway enabled no matter it's online status
		var enabledGatewayIps = dbGateways.Where(g => g.Approved == true)
			.Select(g => g.GatewayIp)
			.ToList();

		// Test gateways and update their state in the database
		foreach (var ncGw in ncGateways)
		{
			# region Test and update database gateways state by ncGateway state
			// Gateways are matched by IP alone; a gateway Network Control reports that is not in
			// the store is built from Network Control values and only persisted if a later update
			// command runs.
			var dbGateway = dbGateways.FirstOrDefault(db => db.GatewayIp == ncGw.GatewayIp);

			if (dbGateway is null)
			{
				// Gateway not in db list, add it with deafult values from Network Control
				_logger.LogInformation("[{ClassName}]: Gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) not found in database. Adding",
					GetType().Name, ncGw.Name, ncGw.GatewayMacAddress, ncGw.GatewayIp);

				dbGateway = new NCGatewayDto
				{
					CarrierVesselId = ncGw.CarrierVesselId,
					GatewayMacAddress = ncGw.GatewayMacAddress,
					GatewayIp = ncGw.GatewayIp,
					Name = ncGw.Name,
					Approved = ncGw.Approved,
					Online = null,
					Overridden = null,
					OverrideExpiration = null
				};

			}

			// Check if the gateway has an expired override
			var overrideExpired = CheckOverrideExpired(dbGateway);

			// Skip testing if gateway state is set to not allow automatic testing
			if (dbGateway.AllowAutoTest == false)
			{
				// Check if ncGateway approval differs from the initial state (Dont do if gw is enabled due to override)
				// And see if overrideExpired and needs to change state                  
				if (dbGateway.Overridden != true && ncGw.Approved != dbGateway.InitAsOnline || overrideExpired)
				{
					// Set Initialized state and skip ongoing test until AllowAutoTest is set back to true
					await SetGatewayToInitState(dbGateway, mediator, stoppingToken);
				}

				// Gateways with auto test off are never pinged and never touch the enabled list,
				// so they cannot count toward the last-enabled rule.
				continue;
			}

			// Test if gateway is online using ping
			var pingResult = await gwTester.CheckGatewayOnlineAsync(ncGw, stoppingToken);

			// Send audit event if ping result changed from last time
			if (dbGateway.Online != pingResult || _firstRun)
			{
				// The cast throws if CarrierVesselId is null; the outer catch then ends this pass
				// for the remaining gateways.
				await auditEventSender.SendAuditEvent(new GatewayConnectionAuditEvent(DateTime.UtcNow, (long)dbGateway.CarrierVesselId, pingResult),
					stoppingToken);
			}

			// Calculate enable state, if gateway is not overridden enable it only if its online
			var isOverridden = !overrideExpired && dbGateway.Overridden == true;
			// An active override keeps the stored approval regardless of the ping; otherwise the
			// ping result alone decides.
			var enable = isOverridden ? dbGateway.Approved : pingResult;

			if (enable)
			{
				// Can add an IP already in the list, and Remove drops only one copy, so the count
				// may overstate enabled gateways.
				enabledGatewayIps.Add(ncGw.GatewayIp);
			}
			else
			{
				enabledGatewayIps.Remove(ncGw.GatewayIp);
			}

			// Prevent all gateways being disabled, keep lowest priority gateway enabled
			if (enabledGatewayIps.Count == 0)
			{
				// Even for expired gateways use ip from the database for saving
				enabledGatewayIps = new List<string> { lowestPriorityGw?.GatewayIp };
			}

			// Keep the lowest priority gateway enabled even if it can't be connected to, as no other will take over
			var keepEnabled = lowestPriorityGw?.GatewayIp == ncGw.GatewayIp && enabledGatewayIps.Count <= 1 &&
							enabledGatewayIps.LastOrDefault() == ncGw.GatewayIp;

			// When the last remaining enabled gateway fails its ping it stays enabled, since
			// disabling it would leave none.
			if (keepEnabled && !pingResult)
			{
				// Enable and update state is irrelevant, but keep state correct if it changes to online           
				_logger.LogInformation("[{ClassName}]: Gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) test {PingResult}, but is last enabled gateway so keeping it enabled",
					GetType().Name, ncGw.Name, ncGw.GatewayMacAddress, ncGw.GatewayIp, pingResult ? "succeeded" : "failed");

				// Update state only if changed from db values
				if (dbGateway.Online != pingResult || !dbGateway.Approved || dbGateway.Approved != ncGw.Approved)
				{
					await UpdateGatewayState(pingResult, true, overrideExpired, dbGateway, mediator, stoppingToken);
				}

				continue;
			}

			// Get approve value of gateway state db entry and Network Control, differences due to new gateway or gateway manually enabled / disabled directly in NC
			var approvedChanged = dbGateway.Approved != ncGw.Approved;
			// An expired override forces an update so the override flag and expiration get
			// cleared.
			var onlineChanged = dbGateway.Online != pingResult || overrideExpired;
			// True when Network Control's approval differs from the computed target.
			var approvedNcChanged = ncGw.Approved != enable;

			// Sync state in db and Network Control
			if (approvedChanged || onlineChanged || approvedNcChanged)
			{
				if (approvedChanged)
				{
					_logger.LogInformation(
					  "[{ClassName}]: Gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) approval corrected from {NCApproval} to {StateApproval}",
					  GetType().Name, ncGw.Name, ncGw.GatewayMacAddress, ncGw.GatewayIp, ncGw.Approved, dbGateway.Approved);
				}
				else if (onlineChanged || approvedNcChanged)
				{
					_logger.LogInformation(
					  "[{ClassName}]: Gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) state changed, online: {Online} overrideExpired: {Expired}",
					  GetType().Name, ncGw.Name, ncGw.GatewayMacAddress, ncGw.GatewayIp, pingResult, overrideExpired);
				}

				// Must run before the reload so clients receive the state just written.
				await UpdateGatewayState(pingResult, enable, overrideExpired, dbGateway, mediator, stoppingToken);

				// since something changed, let's return an updated list of gateways in SignalR to frontend
				var (g, err) = await mediator.Send(new GetNetworkControlGateways(), stoppingToken);
				if (err is not null)
				{
					_logger.LogError("[{ClassName}]: Error while getting updated Gateways from Network Control: {ErrorMsg}",
									 GetType().Name, err.Message);
				}
				else
				{
					// Sends the full reloaded list for each changed gateway, so one pass can send
					// several messages.
					await _hubContext.Clients.Group(NotificationGroup.NcFailover.ToString()).SendAsync("GatewayStateChanged", g, stoppingToken);
				}
			}

			# endregion
		}
	}

	/// <summary>
	/// An override with no expiration never expires; an expiration exactly equal to now counts as
	/// expired.
	/// </summary>
	private bool CheckOverrideExpired(NCGatewayDto gateway)
	{
		// Gateway was overridden but the override has expired
		if (gateway.Overridden == true && gateway.OverrideExpiration != null &&
				gateway.OverrideExpiration <= DateTime.UtcNow)
		{
			_logger.LogInformation("[{ClassName}]: Override for Gateway {Name} (MAC: {Mac}, IP: {GwIp}) Expired",
					GetType().Name, gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp);

			return true;
		}

		return false;
	}

	private async Task SetGatewayToInitState(NCGatewayDto gateway, IMediator mediator, CancellationToken stoppingToken)
	{
		_logger.LogInformation("[{ClassName}]: Resetting gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) to initial state",
						GetType().Name, gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp);

		var command = new ClearNetworkControlGatewayOverride
		{
			CarrierVesselId = gateway.CarrierVesselId,
			GatewayIp = gateway.GatewayIp,
		};
		var error = await mediator.Send(command, stoppingToken);

		if (error is not null)
		{
			_logger.LogError("[{ClassName}]: Error while resetting gateway {GwName} (MAC: {GwMac}, IP: {GwIp}): {ErrorMsg}",
							GetType().Name, gateway.Name,
							gateway.GatewayMacAddress, gateway.GatewayIp, error.Message);
		}
	}

	/// <summary>
	/// When the override has expired, the override flag and expiration are cleared in the same
	/// command that sets enable and online.
	/// </summary>
	private async Task UpdateGatewayState(bool online, bool enable, bool overrideExpired, NCGatewayDto gateway, IMediator mediator, CancellationToken stoppingToken)
	{
		_logger.LogInformation("[{ClassName}]: Updating gateway {GwName} (MAC: {GwMac}, IP: {GwIp}) state, online: {Online}, overrideExpired: {Expired}",
						GetType().Name, gateway.Name, gateway.GatewayMacAddress, gateway.GatewayIp, online, overrideExpired);

		var command = new SetNetworkControlGatewayCommand
		{
			CarrierVesselId = gateway.CarrierVesselId,
			GatewayMac = gateway.GatewayMacAddress,
			GatewayIp = gateway.GatewayIp,
			Override = overrideExpired ? false : gateway.Overridden,
			Enable = enable,
			OverrideExpiration = overrideExpired ? null : gateway.OverrideExpiration,
			Online = online,
		};
		var error = await mediator.Send(command, stoppingToken);

		if (error is not null)
		{
			_logger.LogError("[{ClassName}]: Error while {State} gateway {GwName} (MAC: {GwMac}): {ErrorMsg}",
							GetType().Name, enable ? "enabling" : "disabling", gateway.Name,
							gateway.GatewayMacAddress, error.Message);
		}
	}
}
