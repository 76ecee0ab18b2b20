using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;

namespace LanvoTec.Compression
{
    /// <summary>
    /// https://github.com/JamesNK/Newtonsoft.Json/issues/1439
    /// </summary>
    public class CompressedContent : HttpContent
    {
        private readonly HttpContent _originalContent;
        private readonly CompressionLevel _compressionLevel;
        private readonly string _encodingType;

        /// <summary>
        /// The encoding name is matched case-insensitively but added to Content-Encoding exactly as
        /// passed in.
        /// </summary>
        public CompressedContent(HttpContent content,
                                 string encodingType,
                                 CompressionLevel compressionLevel)
        {
            _originalContent = content ?? throw new ArgumentNullException(nameof(content));
            _compressionLevel = compressionLevel;

            _encodingType = encodingType?.ToLowerInvariant() ?? throw new ArgumentNullException(nameof(encodingType));

            if (_encodingType != "gzip"
                && _encodingType != "deflate"
                && _encodingType != "br")
            {
                throw new InvalidOperationException(
                    $"Encoding '{_encodingType}' is not supported. Only supports gzip, deflate or brotli encoding.");
            }

            // copy the headers from the original content
            foreach (var header in _originalContent.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            Headers.ContentEncoding.Add(encodingType);
        }

        /// <summary>
        /// Reporting no length makes the request go out without a Content-Length, chunked on
        /// HTTP/1.1.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            Stream compressedStream = null;
            if (_encodingType == "gzip")
            {
                // leaveOpen keeps the transport stream usable after the compressor is disposed,
                // since the caller owns it.
                compressedStream = new GZipStream(stream, _compressionLevel, leaveOpen: true);
            }
            else if (_encodingType == "deflate")
            {
                compressedStream = new DeflateStream(stream, _compressionLevel, leaveOpen: true);
            }
            else if (_encodingType == "br")
            {
#if NETFRAMEWORK
                compressedStream = new BrotliSharpLib.BrotliStream(stream, CompressionMode.Compress, leaveOpen: true);
#else
                compressedStream = new BrotliStream(stream, _compressionLevel, leaveOpen: true);
#endif
            }

            // Disposing the compressor flushes its final block; without it the body would be
            // truncated.
            return _originalContent.CopyToAsync(compressedStream).ContinueWith(tsk =>
              {
                  if (compressedStream != null)
                      compressedStream.Dispose();
                  tsk.GetAwaiter().GetResult();
              });
        }
    }
}
