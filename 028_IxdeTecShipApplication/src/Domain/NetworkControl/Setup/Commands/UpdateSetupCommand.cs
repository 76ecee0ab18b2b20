/*
 * Carries an edited SetupDto to whichever MediatR handler processes it, which reports the outcome
 * as an ErrorResult.
 */
using IxdeTec.Ship.Application.Domain.NetworkControl.Setup.Commands;
using IxdeTec.Ship.Application.Dtos.NetworkControl.Setup;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Setup.Commands
{
    public class UpdateSetupCommand : IRequest<ErrorResult>
    {
        public SetupDto Setup { get; set; }
    }
}
