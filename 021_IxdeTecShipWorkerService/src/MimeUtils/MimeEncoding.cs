/*
 * Enumerates MIME transfer encodings, numbered from zero except x-token at 99.
 */
namespace IxdeTec.Ship.Worker.Service.MimeUtils;

public enum MimeEncoding
{
    ENC_7BIT,
    ENC_8BIT,
    ENC_BINARY,
    ENC_QUOTED_PRINTABLE,
    ENC_BASE64,
    ENC_IETF_TOKEN,
    ENC_X_TOKEN = 99
}
