/*
 * The printer record shared by the desktop app and the service. It is what printers.json holds:
 * identity (local Id, server id, InstanceId), placement, SNMP access, the OID mappings, toner
 * calculation and counter formula received from the server, the latest reading, the contract, and
 * the rejection tracking the service keeps between cycles.
 */
using System;
using System.Collections.Generic;

namespace OjX.Core.Models
{
    public class Printer
    {
        public int Id { get; set; }
        public int? ServerId { get; set; }
        public int? SiteId { get; set; }
        public int? DepartmentId { get; set; }
        public string? Name { get; set; }
        public string? IpAddress { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? SerialNumber { get; set; }
        public string? Location { get; set; }
        public string? ComputerName { get; set; }
        public string Community { get; set; } = "public";
        public string? InstanceId { get; set; }
        public bool IsServerIdentityVerified { get; set; }
        public DateTime? FirstSeenAt { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public DateTime? LastOidUpdateAt { get; set; }
        public DateTime? LastCollectedAt { get; set; }
        public string? Status { get; set; }
        public DateTime? RegisteredAt { get; set; }

        public List<OidMappingInfo> OidMappings { get; set; } = new();
        public TonerCalculationInfo? TonerCalculation { get; set; }
        /// <summary>CounterFormula JSON ({"BlackItems":[...],"ColorItems":[...]}).</summary>
        public string? CounterFormula { get; set; }
        public PrinterCounterData? CounterData { get; set; }
        public PrinterContractInfo? ContractInfo { get; set; }

        // 서비스 전용: 계약 갱신 및 거부 추적
        public DateTime? LastContractUpdateAt { get; set; }
        public DateTime? FirstRejectionDate { get; set; }
        public DateTime? LastRejectionDate { get; set; }
        public string? LastRejectionReason { get; set; }
        public int ConsecutiveRejectionCount { get; set; }
    }
}
