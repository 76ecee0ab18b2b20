using Access.Client.Shared;
using IxdeTec.Ship.Application.Domain.ConfigKeyValue.Commands;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

/// <summary>
/// gRPC service that asks the mediator to generate client secrets for the client ids in the
/// request.
/// </summary>
public class ConfigKeyValueImpl : ConfigKeyValue.ConfigKeyValueBase
{
    private readonly IMediator _mediator;

    public ConfigKeyValueImpl(IMediator mediator)
    {
        _mediator = mediator;
    }

    public override async Task<GenerateClientSecretsReply> GenerateClientSecrets(
        GenerateClientSecretsRequest request, ServerCallContext context)
    {
        var (clientDetails, error) =
            await _mediator.Send(new GenerateClientSecretsCommand(request.ClientIds));

        // Both a handler error and an empty result produce an empty reply, so the caller cannot
        // tell a failure from having nothing to return.
        if (error is not null || !clientDetails.Any())
        {
            return new GenerateClientSecretsReply();
        }

        return new GenerateClientSecretsReply
        {
            ClientDetails = { clientDetails }
        };
    }
}
