/*
 * Fixed header name/value pairs (version "1", topic, JSON MIME type) and the endpoint path used
 * for link transfer tasks.
 */
namespace BranoLin.Client;

public static class ServiceConstants
{
    public const string LinkTransferVersionName = "Garrato-Transfer-Version";
    public const string LinkTransferVersionValue = "1";
    public const string LinkTransferTopicName = "Garrato-Transfer-Topic";
    public const string LinkTransferTopicValue = "im-auditlogs-user";
    public const string LinkTransferMimeName = "Garrato-Transfer-MIME";
    public const string LinkTransferMimeValue = "application/json";
    public const string LinkTransferTaskEndpoint = "/api/transfertask";
}
