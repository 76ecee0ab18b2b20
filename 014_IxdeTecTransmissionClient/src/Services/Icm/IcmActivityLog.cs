/*
 * Stores typed service events in a local activity database, each as a record with a UTC timestamp.
 * IsBasic marks a fixed subset of event types as belonging to the basic log level. Mail builds
 * per-mail snapshots, which AddAsync stores in the record as a JSON array. Each AddAsync call gets
 * the store from a new DI scope and logs any failure as a warning instead of throwing. The
 * hosted-service hooks record a start event and a stop event.
 */
#region Using Directives

using System.Text.Json;
using IxdeTec.Transmission.Client.Db.IcmActivity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

#endregion
namespace IxdeTec.Transmission.Client.Services.Icm
{
	/// <summary>Event types recorded to the activity log.</summary>
	public static class IcmActivityTypes
	{
		public const string ServiceConnected = "ServiceConnected";
		public const string ServiceDisconnected = "ServiceDisconnected";
		public const string CloudLinkUp = "CloudLinkUp";
		public const string CloudLinkDown = "CloudLinkDown";
		public const string CheckCompleted = "CheckCompleted";
		public const string MailQueued = "MailQueued";
		public const string MailSent = "MailSent";
		public const string MailReceived = "MailReceived";
		public const string SettingsReceived = "SettingsReceived";
		public const string UploadFailed = "UploadFailed";
		public const string TransferStalled = "TransferStalled";
		public const string SyncRequested = "SyncRequested";
		public const string ConnectionTest = "ConnectionTest";

		/// <summary>
		/// Whether a type belongs to the basic log level.
		/// </summary>
		public static bool IsBasic(string type) => type switch
		{
			MailQueued or MailSent or MailReceived or SettingsReceived or ServiceConnected
				or CloudLinkUp or CloudLinkDown or SyncRequested or ServiceDisconnected => true,
			_ => false,
		};
	}

	/// <summary>
	/// Records service events to the local activity database. Failures are only
	/// logged — logging must never break the service.
	/// </summary>
	public sealed class IcmActivityLog(
		IServiceScopeFactory scopeFactory,
		TimeProvider timeProvider,
		ILogger<IcmActivityLog> logger) : IHostedService
	{
		/// <summary>
		/// Character cap for the joined recipient text kept in a mail snapshot.
		/// </summary>
		private const int MaxToLength = 200;

		/// <summary>Snapshot of a mail for an activity record.</summary>
		public static IcmActivityMailRecord Mail(
			long id, string subject, string from, IEnumerable<string> to, ulong sizeBytes)
		{
			// Null and empty addresses are dropped before joining, so there are no stray
			// separators.
			var toText = string.Join(", ", to.Where(a => !string.IsNullOrEmpty(a)));
			// Over-long text keeps its first 199 characters plus an ellipsis, so it is exactly 200
			// long; a 250-character list becomes 199 characters plus "…".
			if (toText.Length > MaxToLength) toText = string.Concat(toText.AsSpan(0, MaxToLength - 1), "…");

			return new IcmActivityMailRecord(id, subject, from, toText, sizeBytes);
		}

		public async Task AddAsync(
			string type, string message, string? detail = null, bool isProblem = false,
			string? user = null, IReadOnlyList<IcmActivityMailRecord>? mails = null)
		{
			// Basic is worked out from the type, so callers only pick the type; Mails stays null
			// when no list is passed and is otherwise stored as JSON.
			var record = new IcmActivityRecord
			{
				Time = timeProvider.GetUtcNow().UtcDateTime,
				Type = type,
				Basic = IcmActivityTypes.IsBasic(type),
				IsProblem = isProblem,
				Message = message,
				Detail = detail,
				User = user,
				Mails = mails == null ? null : JsonSerializer.Serialize(mails),
			};

			try
			{
				// A new scope per call means the store and its dependencies are created and
				// disposed with this write, whatever lifetime the caller has.
				await using var scope = scopeFactory.CreateAsyncScope();
				var store = scope.ServiceProvider.GetRequiredService<IcmActivityStore>();
				// The write is not tied to any caller token, so once started it is not cancelled.
				await store.AddAsync(record, CancellationToken.None);
			}
			catch (Exception ex)
			{
				// Only the exception message is logged; the returned task still completes
				// normally.
				logger.LogWarning("[{ClassName}] Could not save activity {Type}: {Error}", nameof(IcmActivityLog), type, ex.Message);
			}
		}

		// Hosted service: fire-and-forget, never blocks host startup.
		public Task StartAsync(CancellationToken cancellationToken)
		{
			// The task is discarded so startup continues at once; AddAsync logs its own failures.
			_ = AddAsync(IcmActivityTypes.ServiceConnected, "Service started");
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			// The write is awaited, so the stop record is saved before StopAsync completes.
			return AddAsync(IcmActivityTypes.ServiceDisconnected, "Service stopped");
		}


	}
}
