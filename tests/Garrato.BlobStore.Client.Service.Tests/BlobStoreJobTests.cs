/*
 * Exercises the blob store end to end through the shared fixture. Each test writes files under the
 * fixture root, stores them with the command-line tool, and takes the blob id from the printed
 * output. It then reads the data back with fetch, inspects it with the gRPC clients, or queries
 * and edits the local SQLite database directly. The usual check compares the original file with
 * the fetched file byte for byte.
 */
using Garrato.BlobStore.Cli;
using Grpc.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Garrato.BlobStore.Client.Service.Tests;

/// <summary>
/// The collection attribute runs these tests one after another against the single fixture instance
/// passed in as store, so database edits made by one test are seen by the others.
/// </summary>
[Collection("blob store")]
public sealed class BlobStoreJobTests(BlobStoreFixture store)
{
    /// <summary>
    /// Runs the CLI fetch with the given address arguments, writing to a fresh GUID-named file so
    /// that two fetches in one test never overwrite each other. The printed confirmation is
    /// asserted here, so a failed fetch shows up before any byte comparison.
    /// </summary>
    private string Fetched(params string[] address)
    {
        var output = Path.Combine(store.Root, "fetched", Guid.NewGuid() + ".bin");
        // The fetched folder may not exist yet, and the CLI writes to the output path as given;
        // creating a folder that already exists does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var printed = store.Cli(["fetch", .. address, "-o", output]);
        Assert.Contains("Fetched blob to file", printed);
        return output;
    }

    [Fact]
    public void Store_then_fetch_by_id_and_by_top_key_gives_the_same_bytes_for_a_multilevel_blob()
    {
        // 12,000,000 bytes is the size this test relies on to get a tree of at least two levels,
        // which the BlobLevel check below confirms.
        var file = store.WriteFile("big.bin", 12_000_000);
        var id = BlobStoreFixture.StoredId(store.Cli("store", file));

        // Single fails if the blob is not among the first 1000 listed or is listed twice, so a
        // large shared store could break this lookup.
        var blob = ClientFactory.CreateUtilitiesClient(store.ServiceUri).ListBlobs(1000).ToBlockingEnumerable()
            .Single(b => b.BlobId == id.ToString());
        Assert.True(blob.BlobLevel >= 2);

        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Fetched("-i", id.ToString())));
        // The second addressing mode (top key plus level) must rebuild exactly the same bytes as
        // fetching by id.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Fetched("-k", blob.BlobKey, "-l", blob.BlobLevel.ToString())));
    }

    [Fact]
    public void Store_recursive_stores_every_file_of_the_tree_and_counts_repeated_chunks()
    {
        store.WriteFile("tree/report[draft].bin", 5_000);
        // The byte factory returns a zero-filled array, so this file's chunks repeat.
        store.WriteFile("tree/deeper/zeros.bin", 200_000, n => new byte[n]);

        var printed = store.Cli("store", Path.Combine(store.Root, "files/tree"), "--recursive");

        // Splitting on the marker gives one more piece than there are markers, so two stored files
        // give 3 pieces and a count of 2.
        Assert.Equal(2, printed.Split("Blob store Id:").Length - 1);
        // 200,000 zero bytes are cut into identical 32,736-byte chunks, of which only the first is new.
        Assert.Contains("DuplicatedChunks: 5", printed);
    }

    [Fact]
    public async Task Fetch_of_an_unknown_id_answers_NotFound()
    {
        var client = ClientFactory.CreateClient(store.ServiceUri);
        // Both the blob id and the second id are random, so the service has nothing to return and
        // must answer with an RpcException whose status is NotFound.
        var error = await Assert.ThrowsAsync<RpcException>(() => client.FetchFile(new MemoryStream(), Guid.NewGuid(), Guid.NewGuid()));
        Assert.Equal(StatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public void Utilities_hoh_list_blobs_and_list_chunks_by_id_and_by_top_key()
    {
        var id = BlobStoreFixture.StoredId(store.Cli("store", store.WriteFile("chunks.bin", 300_000)));

        // The CLI's hoh output must contain the hash computed locally by HashingTools for the same
        // input.
        Assert.Contains(HashingTools.CreateHashOfHash("abc"), store.Cli("utilities", "hoh", "-h", "abc"));
        var blob = ClientFactory.CreateUtilitiesClient(store.ServiceUri).ListBlobs(1000).ToBlockingEnumerable()
            .Single(b => b.BlobId == id.ToString());
        Assert.Contains(id.ToString(), store.Cli("utilities", "list-blobs", "-c", "1000"));

        var byId = Path.Combine(store.Root, "by-id.csv");
        var byTop = Path.Combine(store.Root, "by-top.csv");
        store.Cli("utilities", "list-chunks", "-i", id.ToString(), "-o", byId);
        // The same chunk listing is requested a second time, addressed by the top key and level
        // read from ListBlobs instead of by id.
        store.Cli("utilities", "list-chunks", "-t", blob.BlobKey, "-l", blob.BlobLevel.ToString(), "-o", byTop);

        var rows = File.ReadAllLines(byId);
        Assert.StartsWith(blob.BlobKey + "," + blob.BlobLevel, rows[0]);
        // Rows containing ",0," are counted as level-zero entries, and a 300,000-byte file must
        // give more than ten of them.
        Assert.True(rows.Count(r => r.Contains(",0,")) > 10);
        // Both addressing modes must produce identical rows in the same order.
        Assert.Equal(rows, File.ReadAllLines(byTop));
    }

    [Fact]
    public void Maintenance_recalcrefcount_sets_one_reference_per_chunk_and_removezerorefcount_keeps_them()
    {
        var file = store.WriteFile("refcount.bin", 100_000);
        var id = BlobStoreFixture.StoredId(store.Cli("store", file));
        // Storing the same file a second time makes its chunks referenced twice before the
        // reference counts are recalculated.
        store.Cli("store", file);

        Assert.Contains("Finished recalculation", store.Cli("maintenance", "recalcrefcount"));
        using (var db = new SqliteConnection("Data Source=" + store.LocalDatabase))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM Blob WHERE RefCount < 1";
            // SQLite returns COUNT(*) as a boxed long, so the expected value must be 0L; a boxed
            // int 0 would not compare equal.
            Assert.Equal(0L, command.ExecuteScalar());
        }

        // With every row's count at least 1, removing zero-count chunks deletes nothing, and the
        // blob must still fetch intact.
        Assert.Contains("Removed 0 chunks.", store.Cli("maintenance", "removezerorefcount"));
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Fetched("-i", id.ToString())));
    }

    [Fact]
    public async Task Garbage_collection_removes_a_deleted_blobs_chunks_and_keeps_the_others()
    {
        var kept = store.WriteFile("kept.bin", 150_000);
        var keptId = BlobStoreFixture.StoredId(store.Cli("store", kept));
        var deletedId = BlobStoreFixture.StoredId(store.Cli("store", store.WriteFile("deleted.bin", 150_000)));
        // The chunk keys are collected before the delete, so they can be looked for in the table
        // afterwards.
        var deletedKeys = await ClientFactory.CreateUtilitiesClient(store.ServiceUri).GetBlobInformation(deletedId)
            .Select(c => c.HashOfHash).ToListAsync();

        await store.DeleteBlob(deletedId);

        using (var db = new SqliteConnection("Data Source=" + store.LocalDatabase))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "SELECT Key FROM Blob";
            using var reader = command.ExecuteReader();
            var keys = new HashSet<string>();
            while (reader.Read()) keys.Add(reader.GetString(0));
            // None of the deleted blob's keys may remain among the keys of the Blob table.
            Assert.DoesNotContain(deletedKeys, keys.Contains);
        }

        // The other blob must survive garbage collection byte for byte.
        Assert.Equal(File.ReadAllBytes(kept), File.ReadAllBytes(Fetched("-i", keptId.ToString())));
    }

    [Fact]
    public async Task Sync_push_verify_store_with_sync_and_pull_back_a_blob_the_local_store_lost()
    {
        var pushedId = BlobStoreFixture.StoredId(store.Cli("store", store.WriteFile("pushed.bin", 400_000)));
        Assert.Contains("ChunksTransferred:", store.Cli("sync", "push", "-i", pushedId.ToString()));
        // A pushed blob must then pass the verify-blob check.
        Assert.Contains("is valid", store.Cli("utilities", "verify-blob", "-i", pushedId.ToString()));

        var synced = store.WriteFile("synced.bin", 400_000);
        // With --sync, the store command also syncs the file and prints a confirmation of that
        // before the id.
        var syncedOutput = store.Cli("store", synced, "--sync");
        Assert.Contains("Synced file", syncedOutput);
        var syncedId = BlobStoreFixture.StoredId(syncedOutput);

        await store.DeleteBlob(syncedId);
        var client = ClientFactory.CreateClient(store.ServiceUri);
        // After the local delete, fetching the synced id must fail, which shows the local copy is
        // really gone.
        await Assert.ThrowsAsync<RpcException>(() => client.FetchFile(new MemoryStream(), syncedId, Guid.NewGuid()));

        var pulled = store.Cli("sync", "pull", "-i", syncedId.ToString());
        Assert.Contains("ChunksTransferred:", pulled);
        // Pull must bring the blob back so that it fetches equal to the source file.
        Assert.Equal(File.ReadAllBytes(synced), File.ReadAllBytes(Fetched("-i", syncedId.ToString())));
    }

    [Fact]
    public async Task A_tree_chunk_that_cannot_be_read_fails_the_fetch_instead_of_hanging_it()
    {
        var id = BlobStoreFixture.StoredId(store.Cli("store", store.WriteFile("unreadable.bin", 300_000)));
        var top = await ClientFactory.CreateUtilitiesClient(store.ServiceUri).GetBlobInformation(id).FirstAsync();
        using var db = new SqliteConnection("Data Source=" + store.LocalDatabase);
        db.Open();
        using var command = db.CreateCommand();
        // Moving the top chunk's Offset by a billion points its row at a position the service
        // cannot read, while all other rows stay as they were.
        command.CommandText = "UPDATE Blob SET Offset = Offset + $shift WHERE Key = $key";
        command.Parameters.AddWithValue("$key", top.HashOfHash);
        command.Parameters.AddWithValue("$shift", 1_000_000_000);
        // Exactly one row must match, so the shift is known to have hit the top chunk.
        Assert.Equal(1, command.ExecuteNonQuery());
        try
        {
            var fetch = ClientFactory.CreateClient(store.ServiceUri).FetchFile(new MemoryStream(), id, Guid.NewGuid());
            // If the 30-second delay finishes first, Assert.Same fails, so the fetch must complete
            // within that time; awaiting it afterwards must then throw an RpcException.
            Assert.Same(fetch, await Task.WhenAny(fetch, Task.Delay(TimeSpan.FromSeconds(30))));
            await Assert.ThrowsAsync<RpcException>(() => fetch);
        }
        finally
        {
            // The other jobs walk every blob of the shared store.
            command.Parameters["$shift"].Value = -1_000_000_000;
            // Subtracting the same amount restores the original Offset, even when an assertion
            // above has failed.
            command.ExecuteNonQuery();
        }
    }
}
