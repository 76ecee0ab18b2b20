using System.Buffers;
using System.IO.Pipelines;
using System.Text;
using Smtp.Server.Utils;

namespace Smtp.Server.Tests;

public class SmtpDataUnstufferTests
{
    /// <summary>
    /// The body arrives in pieces cut inside the dot-stuffed lines and the end-of-data line; what is
    /// written is the body with one leading dot per line removed, and the command after the
    /// end-of-data line stays in the pipe.
    /// </summary>
    [Fact]
    public async Task Unstuffs_across_reads_and_stops_after_the_end_of_data_line()
    {
        var pipe = new Pipe();
        string[] pieces = ["Subject: x\r\n\r\n.", ".leading dot\r\n..", "\r\n", ".", "\r", "\nQUIT\r\n"];
        var writer = Task.Run(async () =>
        {
            foreach (var piece in pieces)
            {
                await pipe.Writer.WriteAsync(Encoding.ASCII.GetBytes(piece));
                await Task.Delay(20);
            }
        });

        var body = new MemoryStream();
        var result = await SmtpDataUnstuffer.UnstuffToStreamAsync(pipe.Reader, body, 1000, CancellationToken.None);
        await writer;

        Assert.Equal(SmtpDataReadStatus.Completed, result.Status);
        Assert.Equal("Subject: x\r\n\r\n.leading dot\r\n.\r\n", Encoding.ASCII.GetString(body.ToArray()));
        Assert.Equal(body.Length, result.BytesWritten);
        var rest = await pipe.Reader.ReadAsync();
        Assert.Equal("QUIT\r\n", Encoding.ASCII.GetString(rest.Buffer.ToArray()));
    }

    [Fact]
    public async Task Stops_at_the_size_limit_and_on_disconnect()
    {
        var pipe = new Pipe();
        await pipe.Writer.WriteAsync(Encoding.ASCII.GetBytes("0123456789\r\n"));
        var tooBig = await SmtpDataUnstuffer.UnstuffToStreamAsync(pipe.Reader, Stream.Null, 5, CancellationToken.None);
        Assert.Equal(SmtpDataReadStatus.MaxSizeExceeded, tooBig.Status);

        // Over the limit but complete in one read: the end-of-data line is not left unread.
        await pipe.Writer.WriteAsync(Encoding.ASCII.GetBytes("0123456789\r\n.\r\n"));
        var complete = await SmtpDataUnstuffer.UnstuffToStreamAsync(pipe.Reader, Stream.Null, 5, CancellationToken.None);
        Assert.Equal(new SmtpDataReadResult(SmtpDataReadStatus.Completed, 12), complete);

        await pipe.Writer.CompleteAsync();
        var cut = await SmtpDataUnstuffer.UnstuffToStreamAsync(pipe.Reader, Stream.Null, 100, CancellationToken.None);
        Assert.Equal(SmtpDataReadStatus.Disconnected, cut.Status);
    }
}
