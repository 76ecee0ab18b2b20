/*
 * Exposes blob-store maintenance operations over gRPC, each of which hands the request to
 * IBlobStorePersistence and returns how many rows or files it touched. Every RPC builds a token
 * source linked to the call's cancellation and hooks it to host shutdown, so either a client
 * disconnect or the application stopping aborts the persistence work. Most handlers convert
 * protobuf types (ByteString to Guid, Timestamp to DateTime) before the call and wrap the returned
 * count in a response message. The increment path is the one exception with real logic: it looks
 * up a top key and streams every hash beneath it through an Akka Streams pipeline to raise their
 * reference counts.
 */
using Akka.Streams.Dsl;

using Akka.Actor;
using Akka.Streams;
using Akka;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using OneOf.Types;

using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.Grpc;
using Garrato.BlobStore.Persistence;
using Garrato.BlobStore.Streams;
using BlobStoreMaintenance = Garrato.BlobStore.Grpc.BlobStoreMaintenance;

namespace Garrato.BlobStore.Client.Service.Grpc;

/// <summary>
/// Stateless apart from injected services, so concurrent calls share only the actor system, the
/// persistence layer, the lifetime and the logger.
/// </summary>
public sealed class BlobStoreMaintenanceGrpcServer : BlobStoreMaintenance.BlobStoreMaintenanceBase
{
    /// <summary>
    /// Used only to create a materializer for the hash-expansion stream in the private increment
    /// helper.
    /// </summary>
    private readonly Akka.Actor.ActorSystem m_actorSystem;
    private readonly IBlobStorePersistence m_blobStorePersistence;
    private readonly IHostApplicationLifetime m_hostApplicationLifetime;
    private readonly ILogger<BlobStoreMaintenanceGrpcServer> m_logger;

    public BlobStoreMaintenanceGrpcServer(Akka.Actor.ActorSystem actorSystem,
		IBlobStorePersistence blobStorePersistence,
		IHostApplicationLifetime hostApplicationLifetime,
		ILogger<BlobStoreMaintenanceGrpcServer> logger)
	{
		m_actorSystem = actorSystem;
		m_blobStorePersistence = blobStorePersistence;
		m_hostApplicationLifetime = hostApplicationLifetime;
		m_logger = logger;
    }

	public override async Task<UpdateResponse> SetNonMaintenanceChunksRefCountTo(
		SetNonMaintenanceChunksRefCountToRequest request,
		ServerCallContext context)
	{
		// The linked source fires when the client cancels the call; the registration below makes
		// it also fire when the host begins shutting down.
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());		
		try
		{
			m_logger.LogInformation("SetNonMaintenanceChunksRefCountTo request received");			
			var amountOfUpdatedChunks = await m_blobStorePersistence.SetNonMaintenanceChunksRefCountToAsync(request.NewRefcount, cts.Token);				
			m_logger.LogInformation("SetNonMaintenanceChunksRefCountTo request completed");	
			return new UpdateResponse
			{
				UpdateCount = amountOfUpdatedChunks
			};
		}
		finally
		{
			// Removing the shutdown callback in finally, on success or exception, stops a later
			// application stop from cancelling a source that belongs to a finished call.
			await registration.DisposeAsync();
		}
	}

	public override async Task GetAllTopKeyInformation(Empty request, IServerStreamWriter<GetAllTopKeyInformationResponse> responseStream,
		ServerCallContext context)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
		try
		{
			m_logger.LogInformation("GetAllTopKeyInformation request received");	
			// The sequence is lazy, so the persistence query runs only as the loop below pulls
			// items, under the linked token.
			var topKeyExternalKeys = m_blobStorePersistence.GetAllTopKeyInformationAsync(cts.Token);
			await foreach (var topKeyExternalKey in topKeyExternalKeys)
			{
				// Each top key becomes its own streamed message, and its external key bytes are
				// copied into an immutable ByteString.
				await responseStream.WriteAsync(new GetAllTopKeyInformationResponse
				{
					ExternalKey = ByteString.CopyFrom(topKeyExternalKey.ExternalKey),
				});
			}			
			
			m_logger.LogInformation("GetAllTopKeyInformation request completed");
		}
		finally
		{
			await registration.DisposeAsync();
		}
	}
	
	public override async Task<Empty> IncrementTopLevelChunksRefCount(IncrementTopLevelChunksRefCountRequest request,
		ServerCallContext context)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());		
		try
		{
			m_logger.LogInformation("IncrementTopLevelChunksRefCount request received");			
			// The Guid constructor needs exactly 16 bytes; any other length throws
			// ArgumentException before persistence is touched.
			var topKeyExternalKey = new Guid(request.ExternalKey.ToByteArray());
			// Calls the private overload below, which does the lookup and the hash walk.
			await IncrementTopLevelChunksRefCount(topKeyExternalKey, cts.Token);
			m_logger.LogInformation("IncrementTopLevelChunksRefCount request completed");
			return new Empty();
		}
		finally
		{
			await registration.DisposeAsync();
		}
	}
	
	public override async Task<UpdateResponse> UpdateMaintenanceChunkRefCountBackToNormal(
		UpdateMaintenanceChunkRefCountBackToNormalRequest request,
		ServerCallContext context)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
		try
		{
			m_logger.LogInformation("UpdateMaintenanceChunkRefCountBackToNormal request received");			
			var amountOfUpdatedChunks =
				await m_blobStorePersistence.UpdateMaintenanceChunkRefCountBackToNormalAsync(
					request.MaintenanceRefcount, cts.Token);			
			m_logger.LogInformation("UpdateMaintenanceChunkRefCountBackToNormal request completed");	
			return new UpdateResponse
			{
				UpdateCount = amountOfUpdatedChunks
			};
		}
		finally
		{
			await registration.DisposeAsync();
		}
	}
	
	public override async Task<UpdateResponse> RemoveZeroRefCountChunks(Empty request, ServerCallContext context)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
		try
		{
			m_logger.LogInformation("RemoveZeroRefCountChunks request received");			
			var amountOfUpdatedChunks =
				await m_blobStorePersistence.RemoveZeroRefCountChunksAsync(cts.Token);			
			m_logger.LogInformation("RemoveZeroRefCountChunks request completed");	
			return new UpdateResponse
			{
				UpdateCount = amountOfUpdatedChunks
			};
		}
		finally
		{
			await registration.DisposeAsync();
		}
	}
	
	public override async Task<UpdateResponse> SetTopKeyDeleteTime(SetTopKeyDeleteTimeRequest request, ServerCallContext context)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
		try
		{
			m_logger.LogInformation("SetTopKeyDeleteTime request received");
			// A null wrapper becomes a null array, while a present list maps each ByteString to a
			// Guid; two IDs in the request give a Guid array of length two.
			var blobStoreFileIds = request.Filter.BlobStoreFileIds.IsNull ? null : request.Filter.BlobStoreFileIds.Value.Select(b => new Guid(b.ToByteArray())).ToArray();
			// Timestamp values are UTC; ToDateTimeOffset yields offset zero, and .DateTime keeps
			// that UTC clock value with Kind Unspecified.
			DateTime? greaterThanDeleteDate = request.Filter.GreaterThanDeleteDate.IsNull ? null : request.Filter.GreaterThanDeleteDate.Value.ToDateTimeOffset().DateTime;
			// Same null-or-convert rule as the filter date, so a missing new date reaches
			// persistence as null.
			DateTime? newDeleteDate = request.NewDeleteDate.IsNull ? null : request.NewDeleteDate.Value.ToDateTimeOffset().DateTime;			

			var amountOfUpdatedChunks =
				await m_blobStorePersistence.SetTopKeyDeleteTimeAsync(blobStoreFileIds, greaterThanDeleteDate,
					newDeleteDate, cts.Token);			
			m_logger.LogInformation("SetTopKeyDeleteTime request completed");	
			return new UpdateResponse
			{
				UpdateCount = amountOfUpdatedChunks
			};
		}
		finally
		{
			await registration.DisposeAsync();
		}
	}
	
	/// <summary>
	/// Raises by one the reference count of every chunk hash reachable from the given top key, or
	/// throws if the key is unknown.
	/// </summary>
	private async Task IncrementTopLevelChunksRefCount(Guid topKeyExternalKey, CancellationToken cancellationToken)
	{
		var encryptionProvider = new RijandelEncryptionProvider(); 		
		// The lookup uses CancellationToken.None, so only the later ref-count adjustment observes
		// the caller's token.
		var topKeyRequestResult = await m_blobStorePersistence.GetBlobInformationAsync(topKeyExternalKey, CancellationToken.None);
		// The found branch runs the stream; the other branch throws TopKeyNotFoundException, which
		// fails the RPC.
		await topKeyRequestResult.Match(
			async blobInformation =>
			{
				// A materializer is needed to run the stream below on the actor system.
				var mat = m_actorSystem.Materializer(); 

				// The stream starts from one ChunkInformation for the top blob and is expanded by
				// RealiseAllHashes, using the blob's level, the persistence layer and the
				// encryption provider, then exposed as an async enumerable.
				var hashes = Source.Single(new ChunkInformation(blobInformation.Hash, blobInformation.Level, -1))
					.RealiseAllHashes(blobInformation.Level, m_blobStorePersistence, encryptionProvider)
					.RunAsAsyncEnumerable(mat);
				
				// Select over the async enumerable is lazy, so the stream is pulled only as
				// AdjustRefCountAsync consumes hashes, each with a delta of 1.
				await m_blobStorePersistence.AdjustRefCountAsync(hashes
					.Select(x => x.HashOfHash), 1, false, cancellationToken);
			},
			_ => throw new TopKeyNotFoundException());
	}
	
	public override async Task<UpdateResponse> DeleteTopKeys(DeleteTopKeysRequest request,
		ServerCallContext context)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());		
		try
		{
			m_logger.LogInformation("DeleteTopKeys request received");	
			var amountOfUpdatedChunks =
				await m_blobStorePersistence.DeleteTopKeysAsync(request.LessEqualDeleteTimeFilter.ToDateTimeOffset().DateTime, cts.Token);			
			m_logger.LogInformation("DeleteTopKeys request completed");	
			return new UpdateResponse
			{
				UpdateCount = amountOfUpdatedChunks
			};
		}
		finally
		{
			await registration.DisposeAsync();
		}
	}
	
	public override async Task<UpdateResponse> SetDeleteTimeOfZeroRefCountChunks(SetDeleteTimeOfZeroRefCountChunksRequest request,
		ServerCallContext context)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());		
		try
		{
			m_logger.LogInformation("SetDeleteTimeOfZeroRefCountChunks request received");	
			var amountOfUpdatedChunks =
				await m_blobStorePersistence.SetDeleteTimeOfZeroRefCountChunksAsync(request.NewDeleteTime.ToDateTimeOffset().DateTime, cts.Token);			
			m_logger.LogInformation("SetDeleteTimeOfZeroRefCountChunks request completed");	
			return new UpdateResponse
			{
				UpdateCount = amountOfUpdatedChunks
			};
		}
		finally
		{
			await registration.DisposeAsync();
		}
	}
	
	public override async Task<AmountOfFilesResponse> RemoveUnusedBlobFiles(Empty request, ServerCallContext context)
	{
		var cts = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
		var registration = m_hostApplicationLifetime.ApplicationStopping.Register(() => cts.Cancel());
		
		try
		{
			m_logger.LogInformation("RemoveUnusedBlobFiles request received");			
			// Unlike the chunk operations, the count returned here is a number of files and goes
			// into AmountOfFiles.
			var amountOfFiles = await m_blobStorePersistence.RemoveUnusedBlobFilesAsync(cts.Token);				
			m_logger.LogInformation("RemoveUnusedBlobFiles request completed");	
			
			return new AmountOfFilesResponse
			{
				AmountOfFiles = amountOfFiles
			};
		}
		finally
		{
			await registration.DisposeAsync();
		}
	}
}
