/*
 * Lists the three deployment environments that an environment resolver can report.
 */
namespace IxdeTec.Transmission.Client.DomainEntities.Environment;

public enum Environment
{
    Dev,
    Qa,
    Prod
}
