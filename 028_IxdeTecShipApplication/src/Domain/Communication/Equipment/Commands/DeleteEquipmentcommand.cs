/*
 * MediatR request that carries a single configuration id and is answered with an ErrorResult.
 */
using IxdeTec.Ship.Application.Dtos.Shared;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Commands;

public class DeleteEquipmentCommand : IRequest<ErrorResult>
{
    public long ConfigurationId { get; set; }
}
