/*
 * A request with no fields, sent through MediatR to get an AntivirusDto.
 */
using IxdeTec.Ship.Application.Dtos.Antivirus;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Antivirus.Queries;

public class GetAntivirusQuery : IRequest<AntivirusDto>
{
}
