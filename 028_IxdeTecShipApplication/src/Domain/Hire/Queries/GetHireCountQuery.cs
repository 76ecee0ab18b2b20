/*
 * Declares a parameterless MediatR request that is answered with a HireCountDto.
 */
using Dapper;
using MediatR;
using IxdeTec.Ship.Application.Dtos.Hire;

namespace IxdeTec.Ship.Application.Domain.Hire.Queries;

public class GetHireCountQuery : IRequest<HireCountDto>
{}
