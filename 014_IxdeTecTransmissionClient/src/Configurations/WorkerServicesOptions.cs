/*
 * Declares fixed values shared across the client: API paths, a registry path, the database file
 * name, a 64 KiB buffer size and a client id. It also holds the enum naming the three services a
 * gRPC client registration can target.
 */
namespace IxdeTec.Transmission.Client.Configurations;

public static class ServiceConstants
{
    public const string TransmissionPublicApiName = "/api/em-transmission-public-api";
    public const string GarratoRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\GARRATO\DGS\";
    public const string DatabaseName = "TransmissionClient.sqlite3";
    public const string LinkClientEndpoint = "/clientLink";
    public const int BufferSize = 65536; // 64 * 1024 = 65536
    public const string AccessClientIntrospectionEndpoint = "/connect/introspect";
    public const string ClientId = "emailclient";
}

public enum ServiceDependency
{
    AppsServerApi,
    IxdeTecShipApi,
    AccessClient
}
