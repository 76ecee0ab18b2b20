/*
 * MediatR request carrying a flag name and expecting a bool answer.
 */
using MediatR;
namespace IxdeTec.Ship.Application.Domain.FeatureFlag
{
    public class IsFeatureFlagEnabledQuery : IRequest<bool>
    {
        public string FeatureFlagName { get; set; }
    }
}
