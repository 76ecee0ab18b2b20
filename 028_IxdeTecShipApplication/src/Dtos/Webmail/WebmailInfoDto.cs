
/*
 * Wraps a single string property named _path and has no behaviour.
 */
namespace IxdeTec.Ship.Application.Dtos.Webmail;

public class WebmailInfoDto
{
    public string _path { get; set; }

}
