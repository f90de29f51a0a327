/*
 * The service's answer to GET /api/oid/lookup, already in the local model: the mappings, toner
 * calculation and counter formula that replace a printer's own as one set.
 */
using System.Collections.Generic;

namespace OjX.Core.Models
{
    public class OidLookupResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public List<OidMappingInfo> OidMappings { get; set; } = new();
        public TonerCalculationInfo? TonerCalculation { get; set; }
        public string? CounterFormula { get; set; }
    }
}
