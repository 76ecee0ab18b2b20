// Stand-in for the cloud platform's Link Transfer service (dp-linktransfer-public-api): the WebSocket
// that Link Transfer (009) streams its transfer tasks to. It reads the frames 009 writes (a handshake
// with version 2, its own size, topic and MIME type, then one frame per payload: length and bytes),
// inflates "+zip" payloads, and keeps what arrived per topic; GET /stub/linktransfer shows it.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;

namespace Cloud;

public record LinkTransferPayload(string Topic, string Mime, byte[] Data, string Identity, DateTimeOffset At)
{
    public string Text => Encoding.UTF8.GetString(Data);
}

public static class LinkTransfer
{
    public static void MapLinkTransfer(this WebApplication app, CloudState state)
    {
        var received = new ConcurrentQueue<LinkTransferPayload>();

        // The bearer token was checked by the /api/ middleware.
        app.Map("/api/dp-linktransfer-public-api/api/transferstream", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var identity = state.IdentityOf(context.Request);
            using var socket = await context.WebSockets.AcceptWebSocketAsync();

            var handshake = await ReadMessage(socket);
            if (handshake == null) return;
            var reader = new BinaryReader(new MemoryStream(handshake));
            var version = reader.ReadUInt16();
            var size = reader.ReadInt32();
            var topic = reader.ReadString();
            var mime = reader.ReadString();
            if (version != 2 || size != handshake.Length || reader.BaseStream.Position != size)
            {
                await socket.CloseAsync(WebSocketCloseStatus.ProtocolError, "bad handshake", default);
                return;
            }

            while (await ReadMessage(socket) is { } frame)
            {
                var length = BitConverter.ToInt32(frame, 0);
                if (length != frame.Length - 4)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.ProtocolError, "bad frame", default);
                    return;
                }
                var data = frame[4..];
                if (mime.EndsWith("+zip"))
                {
                    using var inflated = new MemoryStream();
                    await new DeflateStream(new MemoryStream(data), CompressionMode.Decompress).CopyToAsync(inflated);
                    data = inflated.ToArray();
                }
                received.Enqueue(new LinkTransferPayload(topic, mime, data, identity, DateTimeOffset.UtcNow));
            }
        });

        app.MapGet("/stub/linktransfer", (string topic) => received.Where(p => topic == null || p.Topic == topic));
    }

    /// <summary>One whole WebSocket message, or null once the client closes.</summary>
    private static async Task<byte[]> ReadMessage(WebSocket socket)
    {
        var message = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(buffer, default);
            }
            catch (WebSocketException)
            {
                return null;
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return message.ToArray();
        }
    }
}
