/*
 * Runs four connectivity checks (DNS, TCP, TLS, HTTP/2) in a fixed order on a background task and
 * sends their combined result over the client request stream. The DNS check reads the configured
 * server URL, resolves its host and stores the URL and chosen address in locals that the later
 * checks capture. Each later check runs only if every earlier one passed; otherwise it is recorded
 * as skipped. Each check that runs is timed, limited to five seconds and reduced to an Outcome,
 * which becomes one entry in the result. Failed entries are also written to the activity log
 * before the result is sent.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using Client.Common.Grpc;

using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Services.Link.LinkConfigurationRetriever;

using Microsoft.Extensions.Logging;

namespace IxdeTec.Transmission.Client.Services.Icm;

/// <summary>
/// Runs connection-test checks against the server: DNS, TCP, TLS, HTTP/2.
/// </summary>
public sealed class NetworkCheck(
	ILinkConfigurationRetriever linkConfiguration,
	IClientStreamWriterWrapper<ClientRequest> clientStreamWriter,
	IcmActivityLog activityLog,
	ILogger<NetworkCheck> logger)
{
	/// <summary>
	/// Starts the checks without awaiting them, so the caller returns at once and the result
	/// arrives later on the stream, tagged with requestId.
	/// </summary>
	public void Start(long requestId)
		=> Task.Run(() => RunAsync(requestId));

	private async Task RunAsync(long requestId)
	{
		var result = new ConnectionTestResult
		{
			RequestId = requestId,
		};

		Uri? serverUrl = null;
		IPAddress? serverAddress = null;

		// Runs one check and appends its entry to result.Checks, so entries keep call order.
		// Returns true only on Pass, which lets callers chain the run flags so one failure skips
		// everything after it.
		async Task<bool> RunAsync(
			string id,
			string title,
			Func<CancellationToken, Task<Outcome>> check,
			Func<Exception, Outcome?> onError,
			bool run = true)
		{
			var stopwatch = Stopwatch.StartNew();
			Outcome outcome;

			// A skipped check still gets an entry, and its Skip status makes this method return
			// false. If DNS fails, TCP, TLS and HTTP/2 are therefore all skipped.
			if (run == false)
			{
				outcome = new Outcome(Skip, "Skipped");
			}
			else
			{
				// The token cancels after CheckTimeout, and each check passes it to its network
				// calls.
				using var cts = new CancellationTokenSource(CheckTimeout);

				try
				{
					outcome = await check(cts.Token);
				}
				catch (Exception ex)
				{
					// Any exception raised once the timeout has fired is treated as a timeout,
					// whatever its type, so the error mappers only need to handle
					// TimeoutException.
					var error = cts.IsCancellationRequested
						? new TimeoutException("No answer in 5 s")
						: ex;

					// A mapper returns null for errors it does not recognise, and Unmapped then
					// supplies a generic failure.
					outcome = onError(error)
					          ?? Unmapped(id, error);

					// Keeps a detail the mapper set, such as DnsError's server URL, and otherwise
					// records the exception text.
					outcome = outcome with { Detail = outcome.Detail ?? ErrorDetail(error) };
				}
			}

			// The collection initializer adds the fix steps to the entry's Fix list; a null Fix
			// adds none.
			result.Checks.Add(new ConnectionCheck
			{
				Id       = id,
				Title    = title,
				Status   = outcome.Status,
				Result   = outcome.Result,
				Detail   = outcome.Detail ?? "",
				DurationMs = stopwatch.ElapsedMilliseconds,
				Fix      = { outcome.Fix ?? [] },
			});

			return outcome.Status == Pass;
		}

		var dnsOk = await RunAsync(
			"dns",
			"DNS",
			async ct =>
			{
				// serverUrl is assigned to the outer local before resolution, so DnsError can tell
				// a failure to get the URL (still null) from a lookup failure.
				var serverUrlText = await linkConfiguration.RetrieveServerAddressAsync().WaitAsync(ct);
				serverUrl = new Uri(serverUrlText);
				var host = serverUrl.Host;
				var addresses = await Dns.GetHostAddressesAsync(host, ct);
				// Prefers the first IPv4 address and falls back to the first address of any
				// family. An empty list leaves null, and the check fails with "No address".
				var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
				           ?? addresses.FirstOrDefault();

				serverAddress = ipv4;

				return (ipv4 is null
					? Failed($"No address for {host}", DnsFix(host))
					: Passed($"{host} → {ipv4}")) with
					{
						Detail = Lines($"Server URL: {serverUrl}", $"Addresses: {string.Join(", ", addresses)}"),
					};
			},
			ex => DnsError(ex, serverUrl));

		// If DNS failed, host is empty, but every later check is skipped in that case, so the
		// empty value is never used.
		var host = serverUrl?.Host ?? string.Empty;
		var port = serverUrl is { IsDefaultPort: false } ? serverUrl.Port : 443;

		var tcpOk = await RunAsync(
			"tcp",
			"Network path (port 443)",
			async ct =>
			{
				using var client = new TcpClient();

				await client.ConnectAsync(host, port, ct);

				return Passed($"Open", $"Connected to {host}:{port}");
			},
			ex => TcpError(ex, host, port),
			dnsOk);

		var tlsOk = await RunAsync(
			"tls",
			"TLS certificate",
			ct => CheckTls(host, port, ct),
			ex => ex switch
			{
				TimeoutException
					=> Failed("Handshake timed out", ExcludeFromInspection(host)),

				IOException or AuthenticationException or SocketException
					=> Failed("Handshake interrupted", $"Allow HTTPS to {host} without inspection."),

				_ => null,
			},
			dnsOk && tcpOk);

		// serverUrl is non-null here because this check runs only after DNS passed, which needs
		// the URL to have been parsed.
		await RunAsync(
			"http2",
			"HTTP/2",
			ct => CheckHttp2(serverUrl!, ct),
			ex => Http2Error(ex, host),
			dnsOk && tcpOk && tlsOk);

		result.ServerAddress = serverAddress?.ToString() ?? "";

		// Only Fail entries count; Pass and Skip entries are ignored. One DNS failure yields
		// "Network checks: 1 problem" with detail such as "DNS: host not found".
		var problems = result.Checks.Where(c => c.Status == Fail).ToList();

		if (problems.Count > 0)
		{
			// Failures are logged as a problem. Skipped checks are not counted as problems.
			await activityLog.AddAsync(
				"ConnectionTest",
				problems.Count == 1 ? "Network checks: 1 problem" : $"Network checks: {problems.Count} problems",
				string.Join("; ", problems.Select(c => $"{c.Title}: {c.Result}")),
				isProblem: true);
		}

		// The result is sent with every recorded entry, whether the checks passed or not.
		await clientStreamWriter.WriteAsync(new ClientRequest { ConnectionTestResult = result }, CancellationToken.None);
	}

	private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);

	/// <summary>
	/// Fix holds steps for the user, and Detail holds diagnostic lines. Both are optional.
	/// </summary>
	private record Outcome(string Status, string Result, string[]? Fix = null, string? Detail = null);

	private const string Pass = "pass", Fail = "fail", Skip = "skip";

	private const string RestartLink     = "Restart the GarratoLanvoTec service on the Garrato server.";
	private const string FixLinkFirst    = "Fix Garrato Link and Cloud link first.";
	private const string CheckCarrierUp  = "Check that a carrier is connected.";
	private const string CheckDnsServers = "Check the DNS servers on the Garrato server.";
	private const string CheckClock      = "Check the Garrato server's date and time.";
	private const string RunAgain        = "Run the test again.";
	private const string ContactSupport  = "Contact Garrato support if it persists.";

	// MARK: - Outcomes

	private Outcome Unmapped(string id, Exception error)
	{
		// Timeouts return without a log entry; other unmapped errors are logged as warnings.
		if (error is TimeoutException)
		{
			return new Outcome(Fail, "No response", [RunAgain]);
		}

		logger.LogWarning("[{ClassName}] Network check {CheckId} failed: {Error}", nameof(NetworkCheck), id, error.Message);

		return new Outcome(Fail, "Check failed", [RunAgain, ContactSupport]);
	}

	private static Outcome DnsError(Exception ex, Uri? serverUrl)
	{
		// A null URL means the failure happened while getting or parsing the server address,
		// before any lookup.
		if (serverUrl is null)
		{
			return ex is TimeoutException
				? Failed("Server address unavailable", [RestartLink])
				: Failed("Server address unavailable", [FixLinkFirst, RestartLink]);
		}

		var host = serverUrl.Host;

		// Matches by exception type first, then by the first socket error code found in the
		// exception or its inner exceptions.
		var outcome = ex switch
		{
			TimeoutException
				=> Failed("DNS server not responding", [CheckDnsServers, CheckCarrierUp]),

			_ when SocketErrorOf(ex) is { } socket => socket switch
			{
				SocketError.HostNotFound
					=> Failed($"{host} not found", DnsFix(host)),

				SocketError.TryAgain or SocketError.NoData
					=> Failed("Temporary DNS failure", [CheckCarrierUp, RunAgain]),

				_ => Failed("Lookup failed", DnsFix(host)),
			},

			_ => Failed("Lookup failed", DnsFix(host)),
		};

		return outcome with
		{
			Detail = Lines(
				$"Server URL: {serverUrl}",
				ErrorDetail(ex)),
		};
	}

	private static string[] DnsFix(string host)
		=> [CheckDnsServers, $"Allow {host} in any DNS filter."];

	private static Outcome TcpError(Exception ex, string host, int port)
	{
		var fix = $"Allow outbound TCP {port} to {host}.";

		// A timeout can come from the five-second limit or from the socket itself; both get the
		// same result.
		if (ex is TimeoutException || SocketErrorOf(ex) is SocketError.TimedOut)
		{
			return Failed($"No response from {host}:{port}", [fix, CheckCarrierUp]);
		}

		return SocketErrorOf(ex) switch
		{
			SocketError.HostUnreachable or SocketError.NetworkUnreachable or SocketError.NetworkDown
				=> Failed("No network route", ["Check the Garrato server's default gateway.", CheckCarrierUp]),

			SocketError.ConnectionRefused
				=> Failed("Connection refused", [fix]),

			_ => Failed("Connection failed", [fix]),
		};
	}

	private static async Task<Outcome> CheckTls(string host, int port, CancellationToken ct)
	{
		// Starts as "no certificate" so that, if the validation callback never runs, the outcome
		// reports no certificate presented.
		var authenticationError = SslPolicyErrors.RemoteCertificateNotAvailable;
		var chainStatus         = X509ChainStatusFlags.NoError;

		using var client = new TcpClient();
		await client.ConnectAsync(host, port, ct);

		await using var ssl = new SslStream(
			client.GetStream(),
			leaveInnerStreamOpen: false,
			userCertificateValidationCallback: (_, _, chain, errors) =>
			{
				// Records the policy errors and merges every chain status flag, then returns true
				// so the handshake completes and the certificate can be classified below.
				authenticationError = errors;

				foreach (var status in chain?.ChainStatus ?? [])
				{
					chainStatus |= status.Status;
				}

				return true;
			});

		await ssl.AuthenticateAsClientAsync(
			new SslClientAuthenticationOptions
			{
				TargetHost = host,
				ApplicationProtocols = [SslApplicationProtocol.Http2, SslApplicationProtocol.Http11],
			},
			ct);

		var certificate = ssl.RemoteCertificate as X509Certificate2;
		var issuer      = certificate?.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
		var subject     = certificate?.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
		var notBefore   = certificate?.NotBefore.ToUniversalTime();
		var notAfter    = certificate?.NotAfter.ToUniversalTime();
		var now         = DateTime.UtcNow;
		var exclude     = ExcludeFromInspection(host);

		// Order sets the priority. For example, a certificate that has both expired and has the
		// wrong name is reported as expired. The nullable date comparisons are false when no
		// certificate is present.
		var outcome = authenticationError switch
		{
			SslPolicyErrors.None
				=> Passed(issuer is not null ? $"Valid · {issuer}" : "Valid"),

			_ when authenticationError.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable)
				=> Failed("No certificate presented", [exclude]),

			_ when notBefore > now
				=> Failed("Certificate not yet valid", [CheckClock]),

			_ when notAfter < now || chainStatus.HasFlag(X509ChainStatusFlags.NotTimeValid)
				=> Failed(FormattableString.Invariant($"Certificate expired {notAfter:d MMM yyyy}").TrimEnd(), [CheckClock, exclude]),

			_ when authenticationError.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)
				=> Failed($"Wrong certificate ({subject ?? "unknown"})",
				          ["Log in to the carrier's captive portal, if any.", exclude]),

			_ => Failed(issuer is not null ? $"Certificate not trusted ({issuer})" : "Certificate not trusted", [exclude]),
		};

		// An empty string means no application protocol was negotiated, and Lines drops that line.
		var alpn = ssl.NegotiatedApplicationProtocol.ToString();

		return outcome with
		{
			Detail = Lines(
				subject  is null ? null : $"Subject: {subject}",
				issuer   is null ? null : $"Issuer: {issuer}",
				notBefore is null ? null : $"Valid from: {Utc(notBefore.Value)}",
				notAfter  is null ? null : $"Valid to: {Utc(notAfter.Value)}",
				$"Protocol: {ssl.SslProtocol}",
				alpn.Length == 0 ? null : $"ALPN: {alpn}",
				authenticationError == SslPolicyErrors.None ? null : $"Errors: {authenticationError}"),
		};
	}

	/// <summary>
	/// offset is local time minus the server's Date header. For example, +12.7 s gives "12 s
	/// ahead", while -3 s is within ±5 s and reads "in step".
	/// </summary>
	private static string Clock(TimeSpan offset)
		=> Math.Abs(offset.TotalSeconds) <= 5
			? "Clock vs Garrato: in step"
			: $"Clock vs Garrato: {(int)offset.Duration().TotalSeconds} s " + (offset > TimeSpan.Zero ? "ahead" : "behind");

	/// <summary>
	/// Demands exactly HTTP/2. ResponseHeadersRead returns as soon as headers arrive, so the body
	/// is never read.
	/// </summary>
	private static async Task<Outcome> CheckHttp2(Uri serverUrl, CancellationToken ct)
	{
		using var client = new HttpClient();

		using var request = new HttpRequestMessage(HttpMethod.Get, serverUrl)
		{
		    Version       = HttpVersion.Version20,
		    VersionPolicy = HttpVersionPolicy.RequestVersionExact,
		};

		using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
		var host = serverUrl.Host;

		// A 407 response is checked first because it arrives as a normal status code. Otherwise,
		// any response below version 2 is treated as a proxy downgrading the connection.
		var outcome = response.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired
			? Failed("Proxy requires authentication", [$"Bypass the proxy for {host}."])
			: response.Version.Major >= 2
				? Passed("Supported")
				: Failed("Proxy blocks HTTP/2", [AllowHttp2(host)]);

		return outcome with
		{
			Detail = Lines(
				$"Protocol: HTTP/{response.Version}",
				$"Status: {(int)response.StatusCode}",
				response.Headers.Date is { } date ? Clock(DateTimeOffset.UtcNow - date) : null),
		};
	}

	/// <summary>
	/// Any exception type not matched below yields null, which sends it to Unmapped in the caller.
	/// </summary>
	private static Outcome Http2Error(Exception ex, string host)
	{
		return ex switch
		{
			TimeoutException
				=> Failed("No response", [AllowHttp2(host)]),

			HttpRequestException { HttpRequestError: var code }
				=> code switch
				{
					HttpRequestError.ProxyTunnelError
						=> ex.Message.Contains("407")
							? Failed("Proxy requires authentication", [$"Bypass the proxy for {host}."])
							: Failed("Proxy refused connection", [$"Bypass the proxy for {host}."]),

					HttpRequestError.VersionNegotiationError
						=> Failed("Proxy blocks HTTP/2", [AllowHttp2(host)]),

					HttpRequestError.HttpProtocolError
						=> Failed("Connection reset", [AllowHttp2(host)]),

					_ => Failed("Request failed", [AllowHttp2(host)]),
				},

			_ => null!,
		};
	}

	// MARK: - Helpers

	private static Outcome Passed(string result, string? detail = null)
		=> new(Pass, result, Detail: detail);

	/// <summary>
	/// Accepts either listed steps or an existing array such as DnsFix's result.
	/// </summary>
	private static Outcome Failed(string result, params string[]? fix)
		=> new(Fail, result, fix);

	private static string ExcludeFromInspection(string host)
		=> $"Exclude {host} from TLS inspection.";

	private static string AllowHttp2(string host)
		=> $"Allow HTTP/2 to {host}, or bypass TLS inspection.";

	/// <summary>
	/// Walks the InnerException chain and returns the code of the first SocketException, or null if
	/// there is none.
	/// </summary>
	private static SocketError? SocketErrorOf(Exception ex)
	{
		for (Exception? e = ex; e is not null; e = e.InnerException)
		{
			if (e is SocketException socket)
			{
				return socket.SocketErrorCode;
			}
		}

		return null;
	}

	/// <summary>
	/// Prefers a specific HttpRequestError code, then a socket error code, and finally the bare
	/// message. For example, a refused socket gives "ConnectionRefused: …".
	/// </summary>
	private static string ErrorDetail(Exception ex)
		=> ex switch
		{
			HttpRequestException { HttpRequestError: var code } when code != HttpRequestError.Unknown
				=> $"{code}: {ex.Message}",

			_ when SocketErrorOf(ex) is { } socket
				=> $"{socket}: {ex.Message}",

			_ => ex.Message,
		};

	private static string Utc(DateTime time)
		=> FormattableString.Invariant($"{time:yyyy-MM-dd HH:mm:ss} UTC");

	/// <summary>
	/// Skips null and empty entries, so callers can pass conditional lines as null.
	/// </summary>
	private static string Lines(params string?[] lines)
		=> string.Join("\n", lines.Where(l => !string.IsNullOrEmpty(l)));
}
