/*
 * The app's printer row: the fields LocalStorageService copies to and from the core Printer (same
 * names and types), plus what only the app keeps in memory: the grid's check box, the resolved site
 * and department names, the contract refresh time and the rejection tracking of auto-collection.
 * Status, LastCollectedAt and CounterData notify, so the main grid shows each collection.
 */
using System;
using System.Collections.Generic;
using BRIRETO.Infrastructure;
using OjX.Core.Models;

namespace BRIRETO.Models
{
    public class Printer : ViewModelBase
    {
        private DateTime? _lastCollectedAt;
        private string? _status;
        private PrinterCounterData? _counterData;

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
        public DateTime? LastCollectedAt { get => _lastCollectedAt; set => SetProperty(ref _lastCollectedAt, value); }
        public string? Status { get => _status; set => SetProperty(ref _status, value); }
        public DateTime? RegisteredAt { get; set; }
        public List<OidMappingInfo> OidMappings { get; set; } = new();
        public TonerCalculationInfo? TonerCalculation { get; set; }
        public string? CounterFormula { get; set; }
        public PrinterCounterData? CounterData { get => _counterData; set => SetProperty(ref _counterData, value); }
        public PrinterContractInfo? ContractInfo { get; set; }

        // UI 전용
        public bool IsSelected { get; set; }
        public string? SiteName { get; set; }
        public string? DepartmentName { get; set; }

        // 자동 수집 전용 (저장되지 않음)
        public DateTime? LastContractUpdateAt { get; set; }
        public DateTime? FirstRejectionDate { get; set; }
        public DateTime? LastRejectionDate { get; set; }
        public string? LastRejectionReason { get; set; }
        public int ConsecutiveRejectionCount { get; set; }
    }
}
