/*
 * Talks to a line-based TCP control service. Its address and on/off switch come from a row of the
 * Oracle table DV_DUACORECONFIG, which Dapper reads. ConnectAsync reads that row, resolves the
 * host and connects a new TcpClient. Each public command method connects on demand, then sends one
 * CRLF-terminated command through SendCommandAsync, which reads until the reply header's announced
 * line count has arrived. parseResponseInfo splits the header from the data lines, and a
 * command-specific parser then builds the DTO. The one TcpClient, _hostname and the disposal flag
 * are shared by every method.
 */
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Common.Infrastructure;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Services.NetworkControl;

/// <summary>
/// Holds a single live TcpClient per instance, which ConnectAsync replaces on every real connect
/// attempt. Each command method reuses it while Connected is true.
/// </summary>
public class NetworkControlClient : INetworkControlClient, IDisposable
{
    /// <summary>
    /// Set once by Dispose(bool). ConnectAsync reads it so a disposed instance does not build a new
    /// client.
    /// </summary>
    private bool _disposedValue;
    private readonly IConfiguration _configuration;
    private readonly ILogger<NetworkControlClient> _logger;
    private readonly DbConnection _dbConnection;
    private TcpClient _client;

    /// <summary>
    /// Last host chosen by GetNetworkControlHost, rewritten on each connect attempt that gets past
    /// the enabled check.
    /// </summary>
    private string _hostname = string.Empty;
    /// <summary>
    /// One minute in milliseconds (60000), applied with _sendTimeout to every client CreateClient
    /// builds.
    /// </summary>
    private readonly int _receiveTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
    private readonly int _sendTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
    private readonly int _port = 4559;

    public NetworkControlClient(IConfiguration configuration, ILogger<NetworkControlClient> logger, DbConnection dbConnection)
    {
        // A TcpClient cannot reconnect once closed, so ConnectAsync replaces it with a fresh one;
        // ConnectAsync after Dispose lands in the ObjectDisposedException branch.
        _client = CreateClient();
        _configuration = configuration;
        _logger = logger;
        _dbConnection = dbConnection;
    }

    /// <summary>
    /// Reads only the enabled flag from the configuration row. An OracleException becomes (false,
    /// 500 failure), and any other exception from the query propagates.
    /// </summary>
    public async Task<(bool, ErrorResult)> IsEnabledAsync(CancellationToken cancellationToken)
    {
        try
        {
            var (_, enabled) = await GetDuacoreConfigurationAsync(cancellationToken);

            return (enabled, ErrorResult.Success());
        }
        catch (OracleException ex)
        {
            _logger.LogError(ex, "[{Class}] Error while querying database, Error: {Error}", GetType().Name, ex.Message);

            return (false, ErrorResult.Failure(HttpStatusCode.InternalServerError, "Failed to communicate with database"));
        }
    }

    private TcpClient CreateClient() => new TcpClient
    {
        ReceiveTimeout = _receiveTimeout,
        SendTimeout = _sendTimeout,
    };

    /// <summary>
    /// Returns (true, Success) without touching the database when already connected. When the row
    /// says disabled it returns (false, Success), so callers that check only the error see no
    /// failure although nothing is connected. Socket, argument and disposal errors map to 503, and
    /// Oracle errors map to 500.
    /// </summary>
    public async Task<(bool, ErrorResult)> ConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (_client.Connected)
            {
                _logger.LogDebug("[{Class}] Already connected to Network Control", GetType().Name);
                return (true, ErrorResult.Success());
            }

            var (ip, enabled) = await GetDuacoreConfigurationAsync(cancellationToken);

            if (!enabled)
            {
                _logger.LogDebug("[{Class}] Network control is disabled", GetType().Name);
                return (false, ErrorResult.Success());
            }

            _hostname = GetNetworkControlHost(ip);

            // The old client is closed and replaced because a closed or failed TcpClient cannot
            // connect again. After Dispose this is skipped, and the ConnectAsync below throws
            // ObjectDisposedException into the 503 branch.
            if (!_disposedValue)
            {
                _client.Close();
                _client = CreateClient();
            }

            await _client.ConnectAsync(_hostname, _port, cancellationToken);

            return (_client.Connected, ErrorResult.Success());
        }
        catch (Exception ex) when (
            ex is ObjectDisposedException or
            SocketException or
            ArgumentOutOfRangeException or
            ArgumentNullException
        )
        {
            _logger.LogError(ex, "[{Class}] Failed to connect to Network Control, Error: {Error}", nameof(NetworkControlClient), ex.Message);
            return (false, ErrorResult.Failure(HttpStatusCode.ServiceUnavailable, "Unable to connect to network control"));
        }
        catch (OracleException ex)
        {
            _logger.LogError("[{Class}] Error while querying database, Error: {Error}", GetType().Name, ex.Message);

            return (false, ErrorResult.Failure(HttpStatusCode.InternalServerError, "Failed to communicate with database"));
        }
    }

    /// <summary>
    /// Writes one command line and returns the raw reply text, including the CRLFs. A missing
    /// connection surfaces from GetStream as InvalidOperationException, and it is rethrown together
    /// with socket errors as NetworkControlException. The rented buffer goes back to the pool in
    /// every case.
    /// </summary>
    public async Task<string> SendCommandAsync(string command, CancellationToken cancellationToken)
    {
        string stringResult = string.Empty;

        byte[] buffer = ArrayPool<byte>.Shared.Rent(2048);

        try
        {
            NetworkStream stream = _client.GetStream();

            // CR and LF are removed so the command stays on one line. For example,
            // "Set\r\nGateway" becomes "SetGateway\r\n". A null command sends just "\r\n".
            byte[] commandBytes = Encoding.UTF8.GetBytes(command?.Replace("\r", string.Empty).Replace("\n", string.Empty) + "\r\n");

            await stream.WriteAsync(commandBytes, cancellationToken);

            // Reads until the header line and the number of data lines it announces have arrived,
            // or the peer closes the connection.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            while (true)
            {
                int readBytes = await stream.ReadAsync(buffer, cancellationToken);
                // Decodes only the bytes actually read, keeping partial characters for the next
                // read; a zero-byte read (peer closed) ends the loop with what has arrived.
                char[] chars = new char[decoder.GetCharCount(buffer, 0, readBytes)];
                decoder.GetChars(buffer, 0, readBytes, chars, 0);
                stringResult += new string(chars);
                _logger.LogDebug("[{NetworkControlClient}] Received {received} bytes, current result: {stringResult}", nameof(NetworkControlClient), readBytes, stringResult);
                // A zero-byte read returns whatever has arrived, even if it is incomplete or
                // empty.
                if (readBytes == 0 || IsReplyComplete(stringResult))
                {
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException)
        {
            throw new NetworkControlException("Failed to connect to network control", ex);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, false);
        }

        return stringResult;
    }

    /// <summary>
    /// Treats the first CRLF-terminated line as a header whose third space-separated field is the
    /// number of data lines that follow. For example, "OK ListGateways 2 x\r\nA\r\nB\r\n" splits
    /// into four parts, counting three terminators against 2 + 1 needed, so it is complete.
    /// </summary>
    private static bool IsReplyComplete(string reply)
    {
        int headerEnd = reply.IndexOf("\r\n", StringComparison.Ordinal);
        if (headerEnd < 0)
        {
            return false;
        }

        string[] header = reply[..headerEnd].Split(" ");
        if (header.Length < 3 || !int.TryParse(header[2], out int numberOfLines))
        {
            // A header that is too short or has a non-numeric count is taken as complete, so the
            // read stops instead of waiting for lines it cannot count.
            return true;
        }

        // Counting split parts minus one gives the number of CRLFs, and the header's own
        // terminator is the extra one.
        return reply.Split("\r\n").Length - 1 >= numberOfLines + 1;
    }

    /// <summary>
    /// Connects if needed, sends "RefreshFromDb" and returns the reply's ResponseOk flag, with the
    /// parse error ignored. Any exception, including NetworkControlException from sending, becomes
    /// (false, 503 failure).
    /// </summary>
    public async Task<(bool, ErrorResult)> RefreshFromDb(CancellationToken cancellationToken)
    {
        try
        {
            if (!_client.Connected)
            {
                var (_, error) = await ConnectAsync(cancellationToken);

                if (error != null)
                {
                    return ErrorResult.Failure<bool>(error);
                }
            }

            var (responseInfo, _) = parseResponseInfo(await SendCommandAsync("RefreshFromDb", cancellationToken));

            return ErrorResult.Success(responseInfo.ResponseOk);
        }
        catch (Exception ex)
        {
            _logger.LogError("[{Method}]: Failed communicating with network control. Error: {Error}", nameof(RefreshFromDb), ex.Message);

            return (false, ErrorResult.Failure(HttpStatusCode.ServiceUnavailable, "Failed to connect to network control"));
        }
    }

    /// <summary>
    /// Same connect, send and catch-all pattern as RefreshFromDb. A data line that fails to parse
    /// in ParseListGatewaysResponse also lands in the 503 catch.
    /// </summary>
    public async Task<(IEnumerable<NetworkControlListGatewaysResponseDto>?, ErrorResult)> ListGatewaysAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!_client.Connected)
            {
                var (_, error) = await ConnectAsync(cancellationToken);

                if (error != null)
                {
                    return ErrorResult.Failure<IEnumerable<NetworkControlListGatewaysResponseDto>>(error);
                }
            }

            var (responseInfo, parsingError) = parseResponseInfo(await SendCommandAsync("ListGateways", cancellationToken));

            return ParseListGatewaysResponse(responseInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError("[{Method}]: Failed communicating with network control. Error: {Error}", nameof(ListGatewaysAsync), ex.Message);

            return (null, ErrorResult.Failure(HttpStatusCode.ServiceUnavailable, "Failed to connect to network control"));
        }
    }

    /// <summary>
    /// Unlike the list and refresh methods, this has no catch around sending, so
    /// NetworkControlException reaches the caller. Header parse failures come back as an
    /// ErrorResult.
    /// </summary>
    public async Task<(SetGatewayResponseDto, ErrorResult)> SetGatewayAsync(bool approved, string gatewayIp, CancellationToken cancellationToken)
    {
        if (!_client.Connected)
        {
            var (_, error) = await ConnectAsync(cancellationToken);

            if (error != null)
            {
                return ErrorResult.Failure<SetGatewayResponseDto>(error);
            }
        }

        string cmd = "SetGateway " + (approved ? "1" : "0") + " " + gatewayIp;

        var (responseInfo, parsingError) = parseResponseInfo(await SendCommandAsync(cmd, cancellationToken));

        if (parsingError != null)
        {
            return ErrorResult.Failure<SetGatewayResponseDto>(parsingError);
        }

        return ErrorResult.Success(ParseSetGatewayResponse(responseInfo));
    }

    /// <summary>
    /// Sends TestGateway with the lock flag, protocol, destination and gateway. Errors from parsing
    /// the reply become a 500 failure, but sending errors propagate as NetworkControlException.
    /// </summary>
    public async Task<(TestGatewayResponseDto, ErrorResult)> SetTestGatewayAsync(string gatewayIp, bool isLocked, ProtocolType protocol, string destinationIp, uint destinationPort = 0, CancellationToken cancellationToken = default)
    {
        if (!_client.Connected)
        {
            var (_, error) = await ConnectAsync(cancellationToken);

            if (error != null)
            {
                return ErrorResult.Failure<TestGatewayResponseDto>(error);
            }
        }

        // The protocol goes out as its numeric ProtocolType value, for example 6 for Tcp, but the
        // reply is parsed by protocol name.
        string cmd = $"TestGateway {(isLocked ? 1 : 0)} {((int)protocol)}  {destinationIp} {destinationPort} {gatewayIp}";

        var (responseInfo, parsingError) = parseResponseInfo(await SendCommandAsync(cmd, cancellationToken));

        if (parsingError != null)
        {
            return ErrorResult.Failure<TestGatewayResponseDto>(parsingError);
        }

        try
        {
            return ParseTestGatewayResponse(responseInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error parsing TestGateway response");
            return ErrorResult.Failure<TestGatewayResponseDto>(HttpStatusCode.InternalServerError, "Error parsing TestGateway response");
        }
    }

    /// <summary>
    /// Expects the header to read as status, command, line count and then free text. For example,
    /// "OK ListGateways 2 done" gives RequestCommand "ListGateways", ResponseMsg "done" and the
    /// next two lines. A non-numeric count or a status other than "OK" yields a 400 failure, and
    /// the non-OK case carries the header line as its message.
    /// </summary>
    private static (NetworkControlResponseInfoDto, ErrorResult?) parseResponseInfo(string ncResponse)
    {
        string[] lines = ncResponse.Split("\r\n");
        string responseHeader = lines[0];

        string[] parsedResponseHeader = responseHeader.Split(" ");

        if (!int.TryParse(parsedResponseHeader[2], out int numberOfLines))
        {
            return ErrorResult.Failure<NetworkControlResponseInfoDto>(HttpStatusCode.BadRequest, "Unable to parse Network Control response");
        }

        bool responseOk = parsedResponseHeader[0] == "OK";

        if (!responseOk)
        {
            return ErrorResult.Failure<NetworkControlResponseInfoDto>(HttpStatusCode.BadRequest, lines[0]);
        }

        return ErrorResult.Success(new NetworkControlResponseInfoDto
        {
            ResponseOk = responseOk,
            RequestCommand = parsedResponseHeader[1],
            ResponseMsg = string.Join(" ", parsedResponseHeader.Skip(3)),
            ResponseLines = lines.Skip(1).Take(numberOfLines).ToArray()
        });
    }

    /// <summary>
    /// Each data line holds comma-separated IP, MAC, approval flag ("1" means approved), carrier
    /// vessel id and name. A non-numeric vessel id makes long.Parse throw.
    /// </summary>
    private static (IEnumerable<NetworkControlListGatewaysResponseDto>, ErrorResult?) ParseListGatewaysResponse(NetworkControlResponseInfoDto responseInfo)
    {
        List<NetworkControlListGatewaysResponseDto> output = [];
        foreach (var gateway in responseInfo.ResponseLines)
        {
            string[] parsedGateway = gateway.Split(",");

            string gatewayIp = parsedGateway[0];
            string gatewayMacAddress = parsedGateway[1];
            bool approved = parsedGateway[2] == "1";
            long carrierVesselId = long.Parse(parsedGateway[3], CultureInfo.InvariantCulture);

            string name = parsedGateway[4];

            // Duplicate IPs keep only the first line seen.
            if (output.Any(x => x.GatewayIp == gatewayIp))
            {
                continue;
            }

            NetworkControlListGatewaysResponseDto gatewaysDto = new()
            {
                CarrierVesselId = carrierVesselId,
                GatewayMacAddress = gatewayMacAddress,
                GatewayIp = gatewayIp,
                Approved = approved,
                Name = name
            };

            output.Add(gatewaysDto);
        }

        return ErrorResult.Success(output);
    }

    private static SetGatewayResponseDto ParseSetGatewayResponse(NetworkControlResponseInfoDto responseInfo)
    {
        string result = responseInfo.ResponseMsg.Split(": ").Last();

        var splitResult = result.Split(" ");

        SetGatewayResponseDto responseDto = new()
        {
            GatewayIp = splitResult[0],
            Approved = splitResult[1] == "1"
        };

        return responseDto;
    }

    /// <summary>
    /// Reads message tokens 3 to 5 as the protocol name (matched case-insensitively), "ip:port" and
    /// the literal "locked". The gateway IP is everything after "Gateway: ", or empty if that text
    /// is absent. Parse failures throw to SetTestGatewayAsync.
    /// </summary>
    private static (TestGatewayResponseDto, ErrorResult?) ParseTestGatewayResponse(NetworkControlResponseInfoDto responseInfo)
    {
        string[] parsedResponseMsg = responseInfo.ResponseMsg.Split(" ");
        string gatewayIp = responseInfo.ResponseMsg.Split("Gateway: ").ElementAtOrDefault(1) ?? string.Empty;

        string[] destination = parsedResponseMsg[4].Split(":");
        var (destinationIp, destinationPort) = (destination[0], uint.Parse(destination[1]));

        var response = new TestGatewayResponseDto
        {
            DestinationIp = destinationIp,
            DestinationPort = destinationPort,
            IsLocked = parsedResponseMsg[5] == "locked",
            Protocol = Enum.Parse<ProtocolType>(parsedResponseMsg[3], true),
            GatewayIp = gatewayIp
        };

        return ErrorResult.Success(response);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Closes the client only on the first call. Later calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                _client.Close();
            }

            _disposedValue = true;
        }
    }

    /// <summary>
    /// Outside development, the database IP is used. In development, the configured
    /// OracleSettings:Host is used instead.
    /// </summary>
    private string GetNetworkControlHost(string oracleIp)
    {
        string address = Utils.IsDev ? _configuration.GetValue("OracleSettings:Host", string.Empty)! : oracleIp;

        if (oracleIp == "0.0.0.0" || string.IsNullOrEmpty(oracleIp))
        {
            address = "127.0.0.1";
        }

        return address;
    }

    /// <summary>
    /// Reads the first row of the configuration table as an (IP, enabled) tuple. Dapper's
    /// QueryFirst throws InvalidOperationException when the table is empty. Oracle errors are
    /// logged with the query text and rethrown for the caller to map.
    /// </summary>
    private async Task<(string, bool)> GetDuacoreConfigurationAsync(CancellationToken cancellationToken = default)
    {
        const string sql = "SELECT DUA_DUACOREIPADR DuaCoreIpAddress,\r\n        DUA_PRAUTOSTART NetworkControlEnabled\r\nFROM DV_DUACORECONFIG";

        try
        {
            (string ip, bool enabled) = await _dbConnection.QueryFirstAsync<(string, bool)>(sql, cancellationToken);
            return (ip, enabled);
        }
        catch (OracleException ex)
        {
            _logger.LogDebug("[{Class}] Error in database query, query: {Sql}, Error: {Error}", GetType().Name, sql, ex.Message);

            throw;
        }
    }
}

/// <summary>
/// Output of parseResponseInfo, consumed by the per-command parsers. ResponseLines holds at most
/// the announced number of data lines.
/// </summary>
internal class NetworkControlResponseInfoDto
{
    public bool ResponseOk { get; set; }
    public string? RequestCommand { get; set; }
    public string? ResponseMsg { get; set; }
    public string[]? ResponseLines { get; set; }
}


/// <summary>
/// Thrown by SendCommandAsync, wrapping the socket or invalid-operation error as InnerException.
/// </summary>
public class NetworkControlException : Exception
{
    public NetworkControlException()
        : base()
    {
    }

    public NetworkControlException(string message)
        : base(message)
    {
    }

    public NetworkControlException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
