using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace IxdeTec.Transmission.Client.Tests;

[Collection(nameof(TransmissionCollection))]
public class TransferTests(TransmissionFixture fixture)
{
    private string ReplicationData => Directory.CreateDirectory(Path.Combine(fixture.DataDir, "ReplicationData")).FullName;

    private async Task<JsonArray> Uploads() => (await fixture.Cloud.GetFromJsonAsync<JsonArray>("stub/transmission/uploads"))!;

    /// <summary>
    /// A replication file the ship API offers goes up in chunks, is verified by the shore and then
    /// deleted; an empty one counts as sent without a call.
    /// </summary>
    [Fact]
    public async Task ReplicationFilesAreUploadedAndRemoved()
    {
        var content = new byte[150_000];
        new Random(15).NextBytes(content);
        var file = Path.Combine(ReplicationData, Guid.NewGuid() + ".dtf");
        var empty = Path.Combine(ReplicationData, Guid.NewGuid() + ".dtf");
        await File.WriteAllBytesAsync(file, content);
        await File.WriteAllBytesAsync(empty, []);

        await TransmissionFixture.WaitFor(() => Task.FromResult(!File.Exists(file) && !File.Exists(empty)), 90);
        var uploads = await Uploads();
        Assert.Contains(uploads, u => u!["length"]!.GetValue<long>() == content.Length && u["verified"]!.GetValue<bool>());
        Assert.DoesNotContain(uploads, u => u!["length"]!.GetValue<long>() == 0);
    }

    /// <summary>A token the shore no longer takes (401) makes 014 fetch a new one from 027 and send again.</summary>
    [Fact]
    public async Task RefusedTokenIsRefreshedThroughTheLanvoTecClient()
    {
        (await fixture.Cloud.DeleteAsync("stub/tokens")).EnsureSuccessStatusCode();
        var since = DateTimeOffset.UtcNow;
        var content = new byte[70_000];
        new Random(16).NextBytes(content);
        var file = Path.Combine(ReplicationData, Guid.NewGuid() + ".dtf");
        await File.WriteAllBytesAsync(file, content);

        await TransmissionFixture.WaitFor(() => Task.FromResult(!File.Exists(file)), 90);
        Assert.Contains(await Uploads(), u => u!["length"]!.GetValue<long>() == content.Length && u["verified"]!.GetValue<bool>());
        var calls = (await fixture.Cloud.GetFromJsonAsync<JsonArray>("stub/requests?path=/Transmission."))!
            .Where(r => r!["at"]!.GetValue<DateTimeOffset>() > since).ToList();
        Assert.Null(calls.First()!["identity"]);
        Assert.NotNull(calls.Last()!["identity"]);
    }
}
