/*
 * Wraps a PipeWriter so every buffer written through WriteAsync is also logged at debug level as a
 * "Server:" line. All other members pass straight through to the inner writer.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipelines;
using System.Text;

namespace Smtp.Server.Utils;

public class LoggerPipeWriter : PipeWriter {
    private readonly PipeWriter _pipeWriter;

    private readonly ILogger _logger;

    public LoggerPipeWriter(PipeWriter pipeWriter, ILogger logger) {
        _pipeWriter = pipeWriter;
        _logger = logger;
    }

    public override void Advance(int bytes) {
        _pipeWriter.Advance(bytes);
    }

    public override void CancelPendingFlush() {
        _pipeWriter.CancelPendingFlush();
    }

    public override void Complete(Exception exception = null!) {
        _pipeWriter.Complete(exception);
    }

    public override ValueTask<FlushResult> FlushAsync(CancellationToken cancellationToken = default) {
        return _pipeWriter.FlushAsync(cancellationToken);
    }

    public override Memory<byte> GetMemory(int sizeHint = 0) {
        return _pipeWriter.GetMemory(sizeHint);
    }

    public override Span<byte> GetSpan(int sizeHint = 0) {
        return _pipeWriter.GetSpan(sizeHint);
    }

    public override ValueTask<FlushResult> WriteAsync(ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default) {
        // Decodes as UTF-8 and trims trailing CR/LF so each reply logs as one line; bytes placed
        // directly via GetMemory or GetSpan plus Advance are not logged.
        _logger.LogDebug("Server: {Response}", Encoding.UTF8.GetString(source.Span).TrimEnd('\r', '\n'));
        // The base implementation copies into GetSpan, calls Advance and then FlushAsync, all of
        // which these overrides route to the inner writer.
        return base.WriteAsync(source, cancellationToken);
    }
}
