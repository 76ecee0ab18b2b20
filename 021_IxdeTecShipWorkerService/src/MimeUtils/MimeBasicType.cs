/*
 * Top-level MIME media types numbered 0 to 6, with Unknown set apart at 99.
 */
namespace IxdeTec.Ship.Worker.Service.MimeUtils;

public enum MimeBasicType
{
    Text = 0,
    Image = 1,
    Audio = 2,
    Video = 3,
    Application = 4,
    Multipart = 5,
    Message = 6,
    Unknown = 99
}
