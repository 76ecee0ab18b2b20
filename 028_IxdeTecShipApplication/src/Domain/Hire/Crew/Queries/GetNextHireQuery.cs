/*
 * Parameterless MediatR request whose handler answers with a sequence of NextHireDto.
 */
using System.Collections.Generic;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Crew.Queries;

public class GetNextHireQuery : IRequest<IEnumerable<NextHireDto>>
{}
