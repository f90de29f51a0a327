/*
 * One calculation method: a page count and a toner percentage from raw readings keyed by function
 * name (TotalPrintCount, BlackTonerLevel, ...). PrinterDataCalculationEngine picks a strategy by
 * method number.
 */
using System.Collections.Generic;

namespace BRIRETO.Services.Calculators
{
    /// <summary>
    /// 카운터 계산방법 인터페이스
    /// </summary>
    public interface ICounterCalculationStrategy
    {
        int CalculateCounter(Dictionary<string, int?> rawData);
        int? CalculateToner(Dictionary<string, int?> rawData);
    }
}
