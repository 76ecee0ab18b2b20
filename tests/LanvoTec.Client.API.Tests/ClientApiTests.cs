using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LanvoTec.Messages;

namespace LanvoTec.Client.API.Tests;

public class ClientApiTests(ClientApiFixture fx) : IClassFixture<ClientApiFixture>
{
    [Fact]
    public async Task ClientLink_client_gets_status_carrier_and_its_notifications()
    {
        await fx.WaitForLiveLink();
        await using var listener = await new ClientListener(fx.ApiUrl, "Test.Client").Start();

        await listener.WaitFor<LanvoTecLiveLinkStatus>(s => s.Connected);
        await listener.WaitFor<LanvoTecCarrierChanged>(_ => true);

        await fx.PushLiveLink("Other.Topic", "for someone else", "Someone.Else");
        await fx.PushLiveLink("Test.Topic", "hello", "Test.Client");
        var notification = await listener.WaitFor<LanvoTecNotification>(n => n.Topic == "Test.Topic");
        Assert.Equal("hello", notification.Message);
        Assert.DoesNotContain(listener.Received.OfType<LanvoTecNotification>(), n => n.Topic == "Other.Topic");
    }
}
