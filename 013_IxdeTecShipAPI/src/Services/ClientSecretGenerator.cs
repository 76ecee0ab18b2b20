/*
 * Sends a command to generate secrets for the one client id "shipapi" and returns that client's
 * secret, throwing a general Exception if the command reports an error or returns nothing.
 */
using Access.Client.Shared;
using IxdeTec.Ship.Application.Domain.ConfigKeyValue.Commands;
using MediatR;

namespace IxdeTec.Ship.API.Services;
public class ClientSecretGenerator : IClientSecretGenerator {
    private readonly IMediator _mediator;

    public ClientSecretGenerator(IMediator mediator) => _mediator = mediator;

    public async Task<string> GenerateShipApiClientSecret() {
        var (clientIdSecrets, error) = await _mediator.Send(new GenerateClientSecretsCommand(["shipapi"]));

        if (error is not null || clientIdSecrets is null || !clientIdSecrets.Any()) {
            throw new Exception("Failed to generate client secret.");
        }

        // First throws if none of the returned entries has ClientId "shipapi", even when the list
        // is not empty.
        return clientIdSecrets
            .Where(x => x.ClientId == "shipapi")
            .Select(x => x.ClientSecret)
            .First();
    }
}
