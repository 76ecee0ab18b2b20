/*
 * Generates client secrets for the requested client ids through a MediatR command and copies the
 * resulting client details into the gRPC reply's repeated field.
 */
using Access.Client.Shared;
using IxdeTec.Ship.Application.Domain.ConfigKeyValue.Commands;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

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
        // The command returns a tuple of details and an error; the error's content is not passed
        // on, so callers only ever see the generic Internal message.
        var (clientDetails, error) =
            await _mediator.Send(new GenerateClientSecretsCommand(request.ClientIds));

        // A handler error is reported to the caller as a gRPC error; an empty result produces an
        // empty reply.
        if (error is not null)
        {
            throw new RpcException(new Status(StatusCode.Internal, "Failed to generate client secrets."));
        }

        if (!clientDetails.Any())
        {
            return new GenerateClientSecretsReply();
        }

        return new GenerateClientSecretsReply
        {
            ClientDetails = { clientDetails }
        };
    }
}
