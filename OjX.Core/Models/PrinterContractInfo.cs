/*
 * The printer's contract as last fetched from the server (GET /api/printers/contract).
 */
using System;

namespace OjX.Core.Models
{
    /// <summary>
    /// Kept on Printer.ContractInfo, so it is saved with the printer record; it has no logic of its
    /// own.
    /// </summary>
    public class PrinterContractInfo
    {
        public int ContractId { get; set; }
        public string ContractName { get; set; } = string.Empty;
        public string ContractType { get; set; } = string.Empty;
        public int? MonthlyBlackPages { get; set; }
        public int? MonthlyColorPages { get; set; }
        public decimal? MonthlyFlatFee { get; set; }
        public string? FlatFeeDescription { get; set; }
        /// <summary>
        /// StartDate and EndDate are not nullable, so a contract that sets neither leaves them at
        /// DateTime.MinValue, not null.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// BaseCount is long while the page counts are int, so it can hold values above
        /// int.MaxValue (2,147,483,647).
        /// </summary>
        public long? BaseCount { get; set; }
        public DateTime? BillingStartDate { get; set; }
        public int? UsedBlackPages { get; set; }
        public int? UsedColorPages { get; set; }
    }
}
