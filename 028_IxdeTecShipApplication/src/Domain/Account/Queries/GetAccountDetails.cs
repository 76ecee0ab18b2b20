/*
 * A request record that carries a username and expects an AccountDetailsDto in reply.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries;

public record GetAccountDetails(string Username) : IRequest<AccountDetailsDto>;
