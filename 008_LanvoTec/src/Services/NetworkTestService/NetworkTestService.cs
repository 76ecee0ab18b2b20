/*
 * Checks whether the platform server can be reached over TCP. The parameterless CanConnectToHost
 * gets the server URL from the client service, resolves its host to addresses and tries a socket
 * connection to all of them at once. Success on any address counts as reachable. Lookup and
 * connection failures are logged as warnings and reported as false instead of thrown.
 */
using System.Net;
using System.Net.Sockets;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Services.NetworkTestService;

public class NetworkTestService : INetworkTestService
{
	private readonly ILanvoTecClientService _lanvoTecClientService;
	private readonly ILogger<NetworkTestService> _logger;

    public NetworkTestService(ILanvoTecClientService lanvoTecClientService, ILogger<NetworkTestService> logger)
    {
        _lanvoTecClientService = lanvoTecClientService;
        _logger = logger;
    }

    public async Task<bool> CanConnectToHost()
    {
        try
        {
            // Any exception from getting the URL or from the check is swallowed and returned as
            // false.
            var url = await _lanvoTecClientService.GetServerUrl(string.Empty);
            return await CanConnectToHost(url.Host, url.Port);
        }
        catch
        {
            return false;
        }
    }
    public async Task<bool> CanConnectToHost(string host, int port)
    {
        var (isHostNameResolved, ipAddresses) = await ResolveDns(host);
        if (!isHostNameResolved) return false;

        var connectionSuccessful = await TryConnection(ipAddresses, port);
        if (!connectionSuccessful) return false;

        return true;
    }

    private async Task<(bool isHostNameResolved, IPAddress[] ipAddresses)> ResolveDns(string hostname)
    {
        // A host that is already an IP literal, and prints back exactly as given, skips the DNS
        // lookup.
        if (IPAddress.TryParse(hostname, out var host) && host.ToString() == hostname)
        {
            return (true, [host]);
        }

        try
        {
            var ipHostEntry = await Dns.GetHostEntryAsync(hostname);
            return (true, ipHostEntry.AddressList);
        }
        catch (SocketException ex)
        {
            // Only socket errors are caught here. A failed lookup yields false with an empty
            // address list.
            _logger.LogWarning("Hostname {host} could not be resolved. Error: {message}", hostname, ex.Message);
            return (false, []);
        }
    }

	public async Task<bool> TryConnection(IPAddress[] addresses, int port)
	{
		// All addresses are tried at the same time, and the result waits for every attempt to
		// finish. An empty array gives false.
		var tasks = addresses.Select(ip => TryConnection(ip, port)).ToArray();
		await Task.WhenAll(tasks);
		foreach (var t in tasks)
		{
			if (t.Result) return true;
		}
		return false;
	}

	public async Task<bool> TryConnection(IPAddress address, int port)
    {
        // The socket is created for the IPv4 address family.
        var connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await connection.ConnectAsync(address, port);
            if (connection.Connected)
            {
                return true;
            }
        }
        catch (SocketException ex)
        {
            _logger.LogWarning("Unable to connect to {hostname}:{port}. Socket error: {socketError}", address.ToString(), port, ex.SocketErrorCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("System error when connecting to {hostname}:{port}. Error: {error}", address.ToString(), port, ex.Message);
        }
        finally
        {
            // The socket is closed in every case, so the check connects and disconnects without
            // sending any data.
            connection.Close();
        }

        return false;
    }
}
