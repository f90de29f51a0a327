/*
 * The counter upload row both parts send (built by CounterUploadService.CreateUploadData, posted
 * as a JSON array to a batch endpoint), the server's batch answer, and one group of rows bound for
 * one endpoint.
 */
using System;
using System.Collections.Generic;

namespace OjX.Core.Models
{
    public class CounterUploadData
    {
        /// <summary>"v2" when the row carries a server-verified identity, else "v1".</summary>
        public string ClientSchemaVersion { get; set; } = "v1";
        public int? MemberId { get; set; }
        public int PrinterId { get; set; }
        public bool IsServerIdentityVerified { get; set; }
        public string? InstanceId { get; set; }
        public int? SiteId { get; set; }
        public string? SerialNumber { get; set; }
        public string? ComputerName { get; set; }
        public string? PrinterName { get; set; }
        public string? IpAddress { get; set; }
        public int? TotalPrintCount { get; set; }
        public int? BlackPrintCount { get; set; }
        public int? ColorPrintCount { get; set; }
        public int? BlackTonerLevel { get; set; }
        public int? CyanTonerLevel { get; set; }
        public int? MagentaTonerLevel { get; set; }
        public int? YellowTonerLevel { get; set; }
        public string? DeviceStatus { get; set; }
        public DateTime CollectedAt { get; set; }
    }

    public class CounterUploadBatchResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int TotalProcessed { get; set; }
        public int NewRecords { get; set; }
        public int UpdatedRecords { get; set; }
        public int RejectedRecords { get; set; }
        public int FailedRecords { get; set; }
        public List<string>? RejectionReasons { get; set; }
        public List<int>? RejectedPrinterIds { get; set; }
    }

    public class CounterUploadBatch<TDto> where TDto : CounterUploadData
    {
        public string RelativePath { get; set; } = string.Empty;
        public List<TDto> DataList { get; set; } = new();
    }
}
