/*
 * An empty record with no members, so any two instances compare equal.
 */
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.Webmail.Queries;

public record GetWebmailConfigurationQuery
{       
        
}
