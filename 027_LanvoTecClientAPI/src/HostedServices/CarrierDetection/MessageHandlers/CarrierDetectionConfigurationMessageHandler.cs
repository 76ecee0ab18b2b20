/*
 * Applies carrier-detection configuration notifications to the shared container. Added and Changed
 * build a CarrierInfo from the configuration and then add it or replace the entry with the same
 * Provider Id. Deleted removes every entry created from that configuration. A configuration that
 * cannot be turned into a CarrierInfo is ignored without logging. An unrecognised change type
 * throws InvalidOperationException out of Handle.
 */
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Client.API.Model.InstallationInfo;

namespace LanvoTec.Client.API.HostedServices.CarrierDetection.MessageHandlers
{
  public class CarrierDetectionConfigurationMessageHandler : INotificationHandler<CarrierDetectionConfigurationMessage>
  {
    private readonly CarrierDetectionContainer _carrierDetectionContainer;
    private readonly ILogger<CarrierDetectionConfigurationMessageHandler> _logger;

    public CarrierDetectionConfigurationMessageHandler(CarrierDetectionContainer carrierDetectionContainer, ILogger<CarrierDetectionConfigurationMessageHandler> logger)
    {
      _logger = logger;
      _carrierDetectionContainer = carrierDetectionContainer;
    }
    public Task Handle(CarrierDetectionConfigurationMessage notification, CancellationToken cancellationToken)
    {
      // The cast on the first arm gives the switch expression its delegate type, so the remaining
      // method groups convert to it.
      var handle = notification.ChangeType switch
      {
        ConfigurationChangeType.Added => (Action<CarrierDetectionConfigurationMessage>) HandleAdd,
        ConfigurationChangeType.Changed => HandleChange,
        ConfigurationChangeType.Deleted => HandleDelete,
        _ => throw new InvalidOperationException("")
      };
      // All the work is synchronous, so a completed task is returned.
      handle(notification);
      return Task.CompletedTask;
    }

    private void HandleAdd(CarrierDetectionConfigurationMessage notification)
    {
      _logger.LogDebug("Handling add Carrier Detection for configuration");
      var carrierDetection = ParseConfiguration(notification.Configuration);
      // A null here means parsing failed, so the container is left unchanged.
      if (carrierDetection != null){
        _carrierDetectionContainer.Add(carrierDetection);
      }
    }
    
    private void HandleChange(CarrierDetectionConfigurationMessage notification)
    {
      _logger.LogDebug("Handling change Carrier Detection configuration");
      var carrierDetection = ParseConfiguration(notification.Configuration);
      // When parsing fails on a change, the previous entry for that provider stays in place.
      if (carrierDetection != null){
        _carrierDetectionContainer.Change(carrierDetection);
      }
    }
    
    /// <summary>
    /// The message names the configuration's own Id, while entries are keyed by Provider.Id, so the
    /// entries made from that configuration are looked up by it.
    /// </summary>
    private void HandleDelete(CarrierDetectionConfigurationMessage notification)
    {
      _logger.LogDebug("Handling delete Carrier Detection configuration");
      // GetAll returns the dictionary's Values, which ConcurrentDictionary hands out as a copy, so
      // deleting inside the loop does not disturb the enumeration.
      foreach (var carrier in _carrierDetectionContainer.GetAll().Where(c => c.ConfigurationId == notification.Configuration.Id))
        _carrierDetectionContainer.Delete(carrier.Id);
    }

    private CarrierInfo ParseConfiguration(CarrierDetectionInfo configuration)
    {
      try
      {
        // Provider is dereferenced without a null check here, so a missing configuration or
        // provider throws and ends in the catch, which returns null.
        var id = configuration.Provider.Id;
        var providerName = configuration?.Provider?.ProviderName;
        var carrierName = configuration?.Provider?.CarrierType?.Type;
        var ipString = configuration?.Provider?.IpAndPort?.Ip;
        // A missing or malformed address makes Parse throw, which also yields null. A missing port
        // becomes 0 and is kept as is.
        var ip = IPAddress.Parse(ipString);
        var port = configuration?.Provider?.IpAndPort?.Port ?? 0;
        // ConfigurationId records the source configuration, which is what HandleDelete matches on.
        return new CarrierInfo(id, providerName, carrierName, ip, port) { ConfigurationId = configuration.Id };
      }
      catch (Exception e)
      {
        return null;
      }
    }
  }
}
