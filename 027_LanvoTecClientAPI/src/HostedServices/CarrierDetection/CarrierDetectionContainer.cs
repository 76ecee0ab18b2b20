/*
 * Keeps the configured carriers in memory, keyed by their Id, and records which one is currently
 * active. The configuration message handlers add, replace and remove entries. The detection
 * service reads the entries on each cycle and reports its result through SetActiveCarrier or
 * SetUnknownCarrier, which publish a CarrierChangedMessage via MediatR.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Messages;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Client.API.HostedServices.CarrierDetection
{
  public class CarrierDetectionContainer
  {
    private readonly IServiceProvider _serviceProvider;
    private ConcurrentDictionary<Guid, CarrierInfo> _lookup = new ConcurrentDictionary<Guid, CarrierInfo>();
    public Guid ActiveProviderId { get; private set; }
    public string ActiveProviderName { get; private set; } = string.Empty;
    /// <summary>
    /// This is a deferred query over the dictionary, so it reflects entries at the time it is
    /// enumerated rather than a snapshot.
    /// </summary>
    public IEnumerable<Guid> ConfiguredProviders => _lookup.Select(x => x.Key);

    public CarrierDetectionContainer(IServiceProvider serviceProvider)
    {
      _serviceProvider = serviceProvider;
    }

    public IEnumerable<CarrierInfo> GetAll()
    {
      return _lookup.Values;
    }

    /// <summary>
    /// The active id and name are stored before publishing, so anything that reads them while
    /// handling the message already sees the new values.
    /// </summary>
    public async Task SetActiveCarrier(Guid activeProvider, string activeProviderName)
    {
      ActiveProviderId = activeProvider;
      ActiveProviderName = activeProviderName;
      using var scope = _serviceProvider.CreateScope();
      var mediator = scope.ServiceProvider.GetService<IMediator>();
      await mediator
        .Publish(new CarrierChangedMessage(activeProvider, activeProviderName, ConfiguredProviders))
        .ConfigureAwait(false);
    }

    /// <summary>
    /// Guid.Empty with the name "Unknown" is the marker for having no active carrier.
    /// </summary>
    public Task SetUnknownCarrier()
    {
      return SetActiveCarrier(Guid.Empty, "Unknown");
    }

    
    public CarrierInfo Get(Guid id)
    {
      if (_lookup.TryGetValue(id, out var info))
      {
        return info;
      }

      return null;
    }
    public void Add(CarrierInfo carrierInfo)
    {
      // TryAdd leaves an existing entry with the same Id untouched, which is why Change removes
      // the entry first.
      _lookup.TryAdd(carrierInfo.Id, carrierInfo);
    }
    public void Change(CarrierInfo carrierInfo)
    {
      // Between these two calls the Id is briefly absent, so a concurrent GetAll may not include
      // it.
      Delete(carrierInfo.Id);
      Add(carrierInfo);
    }
    public void Delete(Guid id)
    {
      _lookup.TryRemove(id, out _);
    }
  }
}
