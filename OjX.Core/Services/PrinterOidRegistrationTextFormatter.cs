/*
 * Writes the variable bindings collected from a printer as the JSON text a printer-data submission
 * carries in CombinedDataSubmitDto.OidTextData: an array, in collection order, of objects with
 * Oid, Value, RawValue and SnmpVersion. Items without an OID are left out; with none left the
 * text is null, as the server expects when a device has no bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace OjX.Core.Services
{
    public static class PrinterOidRegistrationTextFormatter
    {
        public static string? Build<T>(
            IEnumerable<T>? items,
            Func<T, string?> oidSelector,
            Func<T, string?> valueSelector,
            Func<T, string?> rawValueSelector,
            Func<T, string?> snmpVersionSelector)
        {
            if (items == null)
            {
                return null;
            }

            var bindings = items
                .Where(item => !string.IsNullOrWhiteSpace(oidSelector(item)))
                .Select(item => new Binding
                {
                    Oid = oidSelector(item)!.Trim(),
                    Value = valueSelector(item),
                    RawValue = rawValueSelector(item),
                    SnmpVersion = snmpVersionSelector(item)
                })
                .ToList();

            return bindings.Count == 0 ? null : JsonSerializer.Serialize(bindings);
        }

        private sealed class Binding
        {
            public string Oid { get; set; } = string.Empty;
            public string? Value { get; set; }
            public string? RawValue { get; set; }
            public string? SnmpVersion { get; set; }
        }
    }
}
