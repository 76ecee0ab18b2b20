/*
 * Distinguishes the two kinds of file handled: mail and replication data.
 */
namespace IxdeTec.Transmission.Client.Db;

public enum FileType
{
    Mail,
    ReplicationData
}
