/*
 * MediatR notification with a provider id, name and the configured provider ids, all fixed at
 * construction.
 */
using MediatR;

namespace LanvoTec.Messages;

public class LanvoTecCarrierChanged(Guid providerId, string providerName, Guid[] configuredProviders)
    : INotification
{
    public Guid ProviderId { get; } = providerId;
    public string ProviderName { get; } = providerName;
    public Guid[] ConfiguredProviders { get; } = configuredProviders;
}
