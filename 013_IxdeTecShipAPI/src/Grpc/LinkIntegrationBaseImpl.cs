/*
 * Exposes link integration records for the current ship over gRPC by forwarding each call to
 * MediatR. Both methods first send GetShipInfoQuery to get the ship id, then send a query or
 * command scoped to that id.
 */
using IxdeTec.Client.LinkIntegration;
using IxdeTec.Ship.Application.Domain.LinkIntegration.Commands;
using IxdeTec.Ship.Application.Domain.LinkIntegration.Queries;
using IxdeTec.Ship.Application.Domain.Ship.Queries;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc
{
   public class LinkIntegrationBaseImpl(IMediator mediator)
      : global::IxdeTec.Client.LinkIntegration.LinkIntegration.LinkIntegrationBase
   {
      private readonly IMediator _mediator = mediator;

      public override async Task<GetLinkIntegrationDataReply> GetLinkIntegrationData(GetLinkIntegrationDataRequest request, ServerCallContext context)
      {
         var ship = await _mediator.Send(new GetShipInfoQuery());
         var localData = await _mediator.Send(new GetLinkIntegrationDataQuery(request.LinkInstallationId, ship.Id));

         // A missing record becomes a NotFound gRPC status instead of a null reply.
         if (localData == null) throw new RpcException(new Status(StatusCode.NotFound, "Could not find LinkIntegrationData record"));

         // Status is cast by numeric value, and a null ErrorText becomes "" because protobuf
         // string fields reject null.
         return new GetLinkIntegrationDataReply
         {
            Id = localData.Id,
            VesselId = localData.VesselId,
            LinkInstallationId = localData.LinkInstallationId,
            Status = (LinkIntegrationStatus)localData.Status,
            ErrorText = localData.ErrorText ?? "",
         };
      }

      public override async Task<Empty> UpsertLinkIntegrationData(UpsertLinkIntegrationDataRequest request, ServerCallContext context)
      {
         // Rejects only a request whose fields all hold their defaults; for example, a request
         // with just Status set to another value passes.
         if (request != null && 
             request.ErrorText == "" && 
             request.LinkInstallationId == "" && 
             request.Status == LinkIntegrationStatus.NotStarted)
         {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "UpsertLinkIntegrationDataRequest is empty"));
         }
         
         var ship = await _mediator.Send(new GetShipInfoQuery());
         // The whole request is passed to the command together with the ship id.
         await _mediator.Send(new UpsertLinkIntegrationDataCommand(request, ship.Id));

         return new Empty();
      }
   }
}
