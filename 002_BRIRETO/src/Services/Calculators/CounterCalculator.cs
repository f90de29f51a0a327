/*
 * Keeps the old static entry points by forwarding both calls unchanged to the shared OjX.Core
 * CounterCalculator. Formula evaluation and display text therefore come from one implementation,
 * with no checks added here.
 */
using System.Collections.Generic;
using OjX.Core.Services.Calculators;

namespace BRIRETO.Services.Calculators
{
    /// <summary>
    /// OJVIEW 엔진 브릿지 — OjX SSoT로 이관.
    /// 신규 코드는 OjX.Core.Services.Calculators.CounterCalculator 직접 사용 권장.
    /// </summary>
    public static class CounterCalculator
    {
        public static long CalculateFromFormula(string formulaJson, Dictionary<int, long> oidValues)
            => OjX.Core.Services.Calculators.CounterCalculator.CalculateFromFormula(formulaJson, oidValues);

        public static string FormulaToDisplayString(string formulaJson)
            => OjX.Core.Services.Calculators.CounterCalculator.FormulaToDisplayString(formulaJson);
    }
}
