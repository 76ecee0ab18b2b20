// Stand-in for Network Control ("DuaCore"): the line protocol of 028's NetworkControlClient on TCP 4559
// ("CMD args" lines; replies "OK <CMD> <n> <msg>" followed by n CSV lines, or "ERR <CMD> 0 <msg>"). The
// gateways, routes and settings come from the ship database stand-in (stubs/ShipDatabase) on RefreshFromDb;
// approval and test locks are its own state. "SendSpeeds <host:port> <payload>" sends one gateway-speed
// datagram ("gwId,downKbps,upKbps;...") to 013's UDP listener, as the appliance reports its measurements.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

var port = Environment.GetEnvironmentVariable("NC_PORT") ?? "4559";
var database = Environment.GetEnvironmentVariable("SHIPDB_CONNECTION")
    ?? $"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433"};Database=shipdb;Username=g4vessel;Password=g4vessel;Pooling=false";
var state = new NetworkControlState(database);
await state.RefreshAsync();

var listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
listener.Start();
Console.WriteLine($"Network Control stand-in on 127.0.0.1:{port}, {state.Gateways.Count} gateway(s)");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client, state));
}

static async Task Serve(TcpClient client, NetworkControlState state)
{
    using (client)
    {
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            if (line.Length == 0) continue;
            string reply;
            try
            {
                reply = await state.HandleAsync(line);
            }
            catch (Exception ex)
            {
                reply = $"ERR {line.Split(' ')[0]} 0 {ex.Message.ReplaceLineEndings(" ")}\r\n";
            }
            Console.WriteLine($"{line} -> {reply.Split("\r\n")[0]}");
            // One write per reply: the client takes what one read returns as the whole reply.
            await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
        }
    }
}

class Gateway
{
    public string Ip;
    public string Mac;
    public bool Approved = true;
    public long CarrierVesselId;
    public string Name;
}

class NetworkControlState(string connectionString)
{
    public ConcurrentDictionary<string, Gateway> Gateways { get; } = new();
    public List<string> Routes { get; } = [];
    public (string Ip, bool Enabled) Settings { get; private set; }
    public string TestRoute { get; private set; }

    public async Task<string> HandleAsync(string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var command = args[0];
        switch (command)
        {
            case "RefreshFromDb":
                await RefreshAsync();
                return Ok(command, $"Refreshed {Gateways.Count} gateways, {Routes.Count} routes, enabled {(Settings.Enabled ? 1 : 0)}");
            case "ListGateways":
                var lines = Gateways.Values.OrderBy(g => g.CarrierVesselId)
                    .Select(g => $"{g.Ip},{g.Mac},{(g.Approved ? 1 : 0)},{g.CarrierVesselId},{g.Name}").ToArray();
                return Ok(command, "Gateways", lines);
            case "SetGateway":
            {
                var gateway = Find(args[2]);
                if (gateway == null) return Err(command, $"Unknown gateway {args[2]}");
                gateway.Approved = args[1] == "1";
                return Ok(command, $"Gateway set: {gateway.Ip} {(gateway.Approved ? 1 : 0)}");
            }
            case "TestGateway":
            {
                // TestGateway <locked 1/0> <protocol number> <destination ip> <destination port> <gateway ip>
                var gateway = Find(args[5]);
                if (gateway == null) return Err(command, $"Unknown gateway {args[5]}");
                var locked = args[1] == "1";
                var protocol = (ProtocolType)int.Parse(args[2]);
                TestRoute = locked ? $"{protocol} {args[3]}:{args[4]} via {gateway.Ip}" : null;
                return Ok(command, $"Test route set: {protocol} {args[3]}:{args[4]} {(locked ? "locked" : "unlocked")} Gateway: {gateway.Ip}");
            }
            case "SendSpeeds":
            {
                var target = IPEndPoint.Parse(args[1]);
                var payload = string.Join(' ', args.Skip(2));
                using var udp = new UdpClient();
                await udp.SendAsync(Encoding.UTF8.GetBytes(payload), target);
                return Ok(command, $"Sent {payload.Length} bytes to {target}");
            }
            default:
                return Err(command, "Unknown command");
        }
    }

    private Gateway Find(string ip) => Gateways.TryGetValue(ip, out var gateway) ? gateway : null;

    private static string Ok(string command, string message, params string[] lines) =>
        $"OK {command} {lines.Length} {message}\r\n" + string.Concat(lines.Select(l => l + "\r\n"));

    private static string Err(string command, string message) => $"ERR {command} 0 {message}\r\n";

    /// <summary>Re-reads the gateways (enabled equipment and its carrier), routes and settings.</summary>
    public async Task RefreshAsync()
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using (var settings = new NpgsqlCommand("SELECT DUA_DUACOREIPADR, DUA_PRAUTOSTART FROM DV_DUACORECONFIG", connection))
        await using (var reader = await settings.ExecuteReaderAsync())
        {
            Settings = await reader.ReadAsync() ? (reader.IsDBNull(0) ? null : reader.GetString(0), !reader.IsDBNull(1) && reader.GetInt32(1) == 1) : (null, false);
        }

        var seen = new HashSet<string>();
        await using (var gateways = new NpgsqlCommand(@"SELECT veq.VEQ_GATEWAYIP, cvc.CVC_CARRIERVESSELID, cvc.CVC_DESCRIPTION
            FROM DV_VESSELEQUIPMENT veq JOIN DV_CARRIERVESSELCONF cvc ON cvc.VEQ_VESSELEQUIPMENTID = veq.VEQ_VESSELEQUIPMENTID
            WHERE veq.VEQ_ROWSTATUS = 0 AND cvc.CVC_ROWSTATUS = 0 AND veq.VEQ_GATEWAYIP IS NOT NULL
            ORDER BY cvc.CVC_CARRIERVESSELID", connection))
        await using (var reader = await gateways.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var ip = reader.GetString(0);
                if (!seen.Add(ip)) continue;
                // Approval is the appliance's own state and survives a refresh.
                var gateway = Gateways.GetOrAdd(ip, _ => new Gateway { Ip = ip, Mac = MacOf(ip) });
                gateway.CarrierVesselId = reader.GetInt64(1);
                gateway.Name = reader.IsDBNull(2) ? "" : reader.GetString(2).Replace(",", " ");
            }
        }
        foreach (var ip in Gateways.Keys.Where(ip => !seen.Contains(ip))) Gateways.TryRemove(ip, out _);

        Routes.Clear();
        await using (var routes = new NpgsqlCommand(@"SELECT DCT_DUACORETUNNELID, CVC_CARRIERVESSELID, DCT_SOURCENETMASK, DCT_DESTNETMASK
            FROM DV_DUACORETUNNEL WHERE DCT_ROWSTATUS = 0 ORDER BY DCT_TUNNELRANK", connection))
        await using (var reader = await routes.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                Routes.Add($"{reader.GetInt64(0)},{(reader.IsDBNull(1) ? "" : reader.GetInt64(1))},{(reader.IsDBNull(2) ? "" : reader.GetString(2))},{(reader.IsDBNull(3) ? "" : reader.GetString(3))}");
            }
        }
    }

    /// <summary>The MAC address the host's neighbour table (/proc/net/arp) holds for the IP; a
    /// locally administered address made from the IP where it has none (loopback gateways).</summary>
    private static string MacOf(string ip)
    {
        if (File.Exists("/proc/net/arp"))
        {
            foreach (var row in File.ReadLines("/proc/net/arp").Skip(1))
            {
                var fields = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 3 && fields[0] == ip && fields[3] != "00:00:00:00:00:00") return fields[3].ToUpperInvariant();
            }
        }
        var bytes = IPAddress.TryParse(ip, out var address) ? address.GetAddressBytes() : new byte[4];
        return "02-00-" + string.Join("-", bytes.TakeLast(4).Select(b => b.ToString("X2")));
    }
}
