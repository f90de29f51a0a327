/*
 * Outcome of a search of one address: a printer was found, nothing answering as a printer was
 * found there, or the search itself failed.
 */
namespace OjX.Core.Models
{
    public enum ManualPrinterSearchStatus
    {
        Success,
        NotFound,
        Error
    }
}
