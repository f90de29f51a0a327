/*
 * Result of ManualPrinterSearchService.ExecuteAsync: the status, the printer when one was found,
 * and the reason when the search failed.
 */
namespace OjX.Core.Models
{
    public class ManualPrinterSearchResult
    {
        public ManualPrinterSearchStatus Status { get; set; }
        public PrinterInfo? PrinterInfo { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
