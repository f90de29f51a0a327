/*
 * One reading of a printer: whether it answered and succeeded, the page counts, the toner levels in
 * percent, the device status and one verification line per OID mapping read. Property names match
 * the OID function names (TotalPrintCount, BlackTonerLevel, ...).
 */
using System;
using System.Collections.Generic;

namespace OjX.Core.Models
{
    public class PrinterCounterData
    {
        public bool IsSuccess { get; set; }
        public bool IsReachable { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime CollectedAt { get; set; }

        public int? TotalPrintCount { get; set; }
        public int? BlackPrintCount { get; set; }
        public int? ColorPrintCount { get; set; }

        public int? BlackTonerLevel { get; set; }
        public int? CyanTonerLevel { get; set; }
        public int? MagentaTonerLevel { get; set; }
        public int? YellowTonerLevel { get; set; }

        public string? DeviceStatus { get; set; }

        public List<OidVerificationData> OidVerificationData { get; set; } = new();
    }

    /// <summary>
    /// 매핑 하나의 수집 결과 (진단용)
    /// </summary>
    public class OidVerificationData
    {
        public string FunctionName { get; set; } = string.Empty;
        public string? RawValue { get; set; }
        public string? Error { get; set; }
    }
}
