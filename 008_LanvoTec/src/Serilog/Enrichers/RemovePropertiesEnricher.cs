using System;
using System.Collections.Generic;

using Serilog.Core;
using Serilog.Events;

namespace LanvoTec.Serilog.Enrichers
{
    /// <summary>
    /// Serilog enricher that removes each listed property from every event; a name the event lacks
    /// is skipped.
    /// </summary>
    public class RemovePropertiesEnricher : ILogEventEnricher
    {
        private readonly IEnumerable<String> _propertiesToRemove;

        public RemovePropertiesEnricher(IEnumerable<String> propertiesToRemove)
        {
            _propertiesToRemove = propertiesToRemove;
        }

        public void Enrich(LogEvent le, ILogEventPropertyFactory lepf)
        {
            // The sequence is enumerated again for every event, and a duplicate name only repeats
            // a removal.
            foreach (var prop in _propertiesToRemove)
                le.RemovePropertyIfPresent(prop);
        }
    }
}
