/*
 * Parameterless MediatR request whose response is a sequence of equipment DTOs.
 */
using IxdeTec.Ship.Application.Dtos.Communication.Equipment;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Communication.Equipment.Queries;

public class GetEquipmentQuery : IRequest<IEnumerable<EquipmentDto>>
{
}
