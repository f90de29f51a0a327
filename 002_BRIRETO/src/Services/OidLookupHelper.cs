/*
 * Resolves a printer's SNMP OID mappings from the server by trying up to three spellings of the
 * model, and converts the returned mappings to the local form. A lookup counts as found only when
 * HasMappings sees Success with at least one mapping, and each fallback runs only while that stays
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OjX.Core.Models;
using BRIRETO.Models;

namespace BRIRETO.Services
{
    public static class OidLookupHelper
    {
        public static async Task<OidLookupResponse?> LookupWithFallbackAsync(
            IApiService apiService,
            string? manufacturer,
            string? model,
            string logPrefix)
        {
            var requiredManufacturer = manufacturer?.Trim();
            var requiredModel = model?.Trim();

            // A missing or blank manufacturer or model makes no server call and yields null, which
            // HasMappings treats as not found.
            if (string.IsNullOrEmpty(requiredManufacturer) || string.IsNullOrEmpty(requiredModel))
            {
                return null;
            }

            var lookup = await apiService.LookupOidsAsync(requiredManufacturer, requiredModel);
            if (HasMappings(lookup))
            {
                return lookup;
            }

            // The second attempt removes " series" anywhere in the model, ignoring case. For
            // example, "LaserJet Pro M404 Series" becomes "LaserJet Pro M404". If nothing was
            // removed, the first response is kept.
            var modelWithoutSeries = Regex.Replace(requiredModel, " series", "", RegexOptions.IgnoreCase).Trim();
            if (!string.Equals(modelWithoutSeries, requiredModel, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(modelWithoutSeries))
            {
                lookup = await apiService.LookupOidsAsync(requiredManufacturer, modelWithoutSeries);
            }

            if (!HasMappings(lookup) &&
                requiredModel.StartsWith(requiredManufacturer, StringComparison.OrdinalIgnoreCase))
            {
                // The third attempt strips a leading manufacturer from the original model, not
                // from the series-stripped one. For example, manufacturer "HP" with model "HP
                // LaserJet 400" is retried as "LaserJet 400".
                var modelWithoutManufacturer = requiredModel.Substring(requiredManufacturer.Length).Trim();
                if (!string.IsNullOrEmpty(modelWithoutManufacturer))
                {
                    lookup = await apiService.LookupOidsAsync(requiredManufacturer, modelWithoutManufacturer);
                }
            }

            // This can be an unsuccessful or empty response rather than null, so callers must
            // check HasMappings.
            return lookup;
        }

        public static List<OidMappingInfo> ToLocalMappings(IEnumerable<OidMappingDto> mappings)
        {
            // Null text fields become empty strings, and a blank SNMP version becomes "SNMPv2c".
            // DataType, Unit, Priority and the ids pass through unchanged.
            return mappings.Select(om => new OidMappingInfo
            {
                OidFunctionId = om.OidFunctionId,
                FunctionName = om.FunctionName ?? string.Empty,
                DisplayName = om.DisplayName ?? string.Empty,
                Category = om.Category ?? string.Empty,
                Oid = om.Oid ?? string.Empty,
                SnmpVersion = string.IsNullOrWhiteSpace(om.SnmpVersion) ? "SNMPv2c" : om.SnmpVersion!,
                Priority = om.Priority,
                DataType = om.DataType,
                Unit = om.Unit,
                TonerCalculationMethod = om.TonerCalculationMethod
            }).ToList();
        }

        public static bool HasMappings(OidLookupResponse? response)
        {
            return response?.Success == true && response.OidMappings?.Any() == true;
        }
    }
}
