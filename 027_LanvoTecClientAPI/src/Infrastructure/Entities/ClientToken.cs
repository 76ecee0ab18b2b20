/*
 * Holds the reference token that outgoing HTTP calls send as their Bearer credential.
 */
namespace LanvoTec.Client.API.Infrastructure.Entities;

public class ClientToken
{
    public int Id { get; set; }
    public string ReferenceToken { get; set; }
}
