namespace LanvoTec.Client.API.Services;

using Base;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

public class NetworkService : INetworkService
{
    private readonly ILogger<NetworkService> _logger;

    public NetworkService(ILogger<NetworkService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
    public async Task<(bool Success, IPAddress[] Ips)> ResolveDns(string hostname)
    {
        //Check if input hostname is already IP-address
        try
        {
            var ipAddress = IPAddress.Parse(hostname);
            if (ipAddress.ToString() == hostname)
            {
                return (true, [ipAddress]);
            }
        }
        catch (FormatException) { }

        //Resolve the hostname
        try
        {
            var hostEntry = await Dns.GetHostEntryAsync(hostname);
            return (true, hostEntry.AddressList);
        }
        catch (SocketException e)
        {
            _logger.LogWarning("Hostname {host} could not be resolved. Error: {message}", hostname, e.Message);
        }

        // A failed lookup gives an empty array, so TryConnection on it returns false.
        return (false, new IPAddress[0]);
    }

    /// <summary>
    /// The function will attempt to connect to the list of input addresses
    /// simultaneously. If the client establishes a successful connection 
    /// to an address in the list the function returns true
    /// </summary>
    /// <param name="addresses">List of IP Addresses</param>
    /// <param name="portNo">Port number to communicate over</param>
    public async Task<bool> TryConnection(IPAddress[] addresses, ushort portNo)
    {
        //Bulk "tryconnection calls"
        var tasks = addresses.Select(ip => TryConnection(ip, portNo)).ToArray();

        await Task.WhenAll(tasks);

        //Iterate over the tasks
        foreach (var t in tasks)
        {
            //If a task has finished true, return it.
            if (t.Result == true)
            {
                return true;
            }
        }

        //If a string of false is found, return false.
        return false;
    }

    /// <summary>
    /// The function will attempt to connect to the given IP-address
    /// </summary>
    /// <param name="address">IP-address to connect to</param>
    /// <param name="portNumber">Port number to communicate over</param>
    public async Task<bool> TryConnection(IPAddress address, ushort portNumber)
    {
        // The socket is IPv4 only, so an IPv6 address fails and is logged as a system error, which
        // gives false.
        var connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await connection.ConnectAsync(address, portNumber);

            if (connection.Connected)
            {
                return true;
            }
        }
        catch (SocketException e)
        {
            _logger.LogWarning("Unable to connect to {hostname}:{port}. Socket error: {socketError}", address.ToString(), portNumber, e.SocketErrorCode);
        } catch (Exception e)
        {
            _logger.LogWarning("System error when connecting to {hostname}:{port}. Error: {error}", address.ToString(), portNumber, e.Message);
        }
        finally
        {
            //Closes connection for every time a new connection is generated
            connection.Close();
        }
        return false;
    }

    /// <summary>
    /// The function will attempt to connect via a proxy socket
    /// </summary>
    /// <param name="proxyUri">URI to the proxy to use</param>
    /// <param name="testUri">URI to test through the proxy</param>
    /// <returns>Task of bool, true if connected</returns>
    public async Task<bool> TryProxyConnection(Uri testUri, Uri proxyUri, CancellationToken cancellationToken = default)
    {
        try
        {
            using var httpClient = new HttpClient(new HttpClientHandler
            {
                UseProxy = true,
                Proxy = new WebProxy
                {
                    Address = proxyUri
                }
            })
            {
                BaseAddress = testUri,
            };

            var response = await httpClient.GetAsync(testUri, cancellationToken);
            response.EnsureSuccessStatusCode();

            return true;
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.LogWarning("HTTP Proxy test failed to {testurl} with proxy {proxyurl}. Error: {error}", testUri, proxyUri, e.Message);
        }

        return false;
    }

}
