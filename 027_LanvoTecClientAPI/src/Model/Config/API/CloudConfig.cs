/*
 * Cloud settings made of four named endpoints. Each endpoint keeps its schema, host name and port
 * alongside a full URI and a description.
 */
namespace LanvoTec.Client.API.Model.Config.API;

public class CloudConfig
{
    public CloudEndpoint AuthenticationUrl { get; set; }
    public CloudEndpoint LiveLinkUrl { get; set; }
    public CloudEndpoint ClientApiUrl { get; set; }
    public CloudEndpoint UserPublicUrl { get; set; }
}

public class CloudEndpoint
{
    public string Description { get; set; }
    public string Schema { get; set; }
    public string Hostname { get; set; }
    public int PortNumber { get; set; }
    public string Uri { get; set; }
}
