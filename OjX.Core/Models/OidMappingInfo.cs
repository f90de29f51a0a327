/*
 * One OID mapping of a printer model as the server hands it out: which OID answers which function
 * (TotalPrintCount, BlackTonerLevel, ...), over which SNMP version, in which order of priority.
 */
namespace OjX.Core.Models
{
    public class OidMappingInfo
    {
        public int OidFunctionId { get; set; }
        public string FunctionName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Oid { get; set; } = string.Empty;
        /// <summary>"SNMPv1" or "SNMPv2c".</summary>
        public string SnmpVersion { get; set; } = "SNMPv2c";
        public int Priority { get; set; }
        public string? DataType { get; set; }
        public string? Unit { get; set; }
        public string? TonerCalculationMethod { get; set; }
    }
}
