namespace LanvoTec.ClientCommon.Upload;

public static class ClientCommonConsts
{
    /// <summary>Key of the HttpClient that a typed HTTP client registration hands to its class.</summary>
    public const string HttpClientKeyedServiceName = "LanvoTec.ClientCommon.HttpClient";
}
