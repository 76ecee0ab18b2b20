/*
 * Result of a DNS lookup test: whether resolution succeeded and which addresses came back.
 */
namespace LanvoTec.Client.API.Model.Config.API;

public class DnsTestResult
{
    public string[] IPAddresses { get; set; }
    public bool DnsResolvedSuccessfully { get; set; }
}
