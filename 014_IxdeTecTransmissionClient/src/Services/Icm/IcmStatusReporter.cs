/*
 * Keeps one mutable IcmStatus and changes it only through callbacks run under a semaphore. After a
 * change it writes a cloned snapshot to the client stream, but only if the snapshot differs from
 * the last one written. The public SendAsync skips that comparison and always writes.
 */
#region Using Directives

using IxdeTec.Client.LiveConnection;
using global::Client.Common.Grpc;
using Google.Protobuf.WellKnownTypes;

#endregion
namespace IxdeTec.Transmission.Client.Services.Icm
{
	/// <summary>
	/// Keeps the IcmStatus snapshot and pushes it to the cloud over the live
	/// link whenever it changes.
	/// </summary>
	public sealed class IcmStatusReporter(
		IClientStreamWriterWrapper<ClientRequest> writer, TimeProvider timeProvider)
	{
		private readonly IClientStreamWriterWrapper<ClientRequest> _statusWriter = writer;
		private readonly TimeProvider _time = timeProvider;
		private readonly SemaphoreSlim _lock = new(1, 1);
		private readonly IcmStatus _status = new();
		/// <summary>
		/// Copy of the last status written; null until the first write.
		/// </summary>
		private IcmStatus? _sent;

		/// <summary>Records a re-sync request from the cloud.</summary>
		public Task SyncRequestedAsync(string requestedBy) =>
			UpdateAsync(s => s.LastSync = new IcmSync { RequestedAt = Now(), RequestedBy = requestedBy });

		public Task CheckFinishedAsync(bool sync, int? mailsReceived) => UpdateAsync(s =>
		{
			// A null count stands for a failed check, so LastCheckAt moves only when a check
			// returned a count.
			if (mailsReceived != null) s.LastCheckAt = Now();
			if (!sync) return;

			s.LastSync.CheckedAt = Now();
			s.LastSync.MailsReceived = mailsReceived ?? 0;
			// The state follows the count: null gives Failed (count 0), 0 gives UpToDate, and 3
			// gives Received.
			s.LastSync.State = mailsReceived == null
				? IcmSyncState.Failed
				: (mailsReceived > 0 ? IcmSyncState.Received : IcmSyncState.UpToDate);
		});

		public Task TransfersChangedAsync(IEnumerable<TransferProgress> transfers) => UpdateAsync(
			s =>
			{
				s.Transfers.Clear();
				s.Transfers.Add(transfers);
			});

		/// <summary>Sends the current status unconditionally.</summary>
		public Task SendAsync() => SendAsync(_ => { }, always: true);

		private Task UpdateAsync(Action<IcmStatus> update) => SendAsync(update, always: false);

		private async Task SendAsync(Action<IcmStatus> update, bool always)
		{
			// Holding the lock for both the change and the write keeps stream writes from
			// overlapping and keeps _sent matching what was written last.
			await _lock.WaitAsync();
			try
			{
				update(_status);
				if (!always && _status.Equals(_sent)) return;

				// Cloning stops later changes to _status from altering the copy used in the next
				// comparison.
				_sent = _status.Clone();
				await _statusWriter.WriteAsync(new ClientRequest { IcmStatus = _sent }, CancellationToken.None);
			}
			finally
			{
				_lock.Release();
			}
		}

		private Timestamp Now() => _time.GetUtcNow().ToTimestamp();
	}
}
