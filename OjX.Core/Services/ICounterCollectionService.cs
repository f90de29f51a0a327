/*
 * Reads one printer's counters, toner levels and status over SNMP and returns the reading.
 * A printer that does not answer gives a failed reading (IsReachable false), not an exception.
 */
using System.Threading.Tasks;
using OjX.Core.Models;

namespace OjX.Core.Services
{
    public interface ICounterCollectionService
    {
        Task<PrinterCounterData> CollectCountersAsync(Printer printer);
    }
}
