/*
 * The app's counter collector: reads one app printer's counters and returns the reading. Declared
 * in BRIRETO.Services so that files importing both this namespace and OjX.Core.Services, whose
 * interface of the same name takes the core printer, resolve to this one.
 */
using System.Threading.Tasks;

namespace BRIRETO.Services
{
    /// <summary>
    /// 카운터 수집 서비스 인터페이스 (BRIRETO.Models.Printer 용)
    /// </summary>
    public interface ICounterCollectionService
    {
        Task<OjX.Core.Models.PrinterCounterData> CollectCountersAsync(BRIRETO.Models.Printer printer);
    }
}
