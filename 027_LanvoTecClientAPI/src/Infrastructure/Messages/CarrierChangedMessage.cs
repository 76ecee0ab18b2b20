/*
 * Carries the detected provider's id and name together with the ids of all configured providers.
 * All three values are set once in the constructor and are read-only.
 */
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages;

public class CarrierChangedMessage : INotification
{
    public CarrierChangedMessage(Guid providerId, string providerName, IEnumerable<Guid> configuredProviders)
    {
        ProviderId = providerId;
        ProviderName = providerName;
        ConfiguredProviders = configuredProviders;
    }

    public Guid ProviderId { get; }
    public string ProviderName { get; }
    public IEnumerable<Guid> ConfiguredProviders { get; }
}
