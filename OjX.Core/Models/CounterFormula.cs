/*
 * The counter formula of a printer model, stored on Printer as JSON: black pages are the weighted
 * sum of the counters named by BlackItems, colour pages likewise by ColorItems.
 */
using System.Collections.Generic;

namespace OjX.Core.Models
{
    public class CounterFormula
    {
        public List<CounterFormulaItem> BlackItems { get; set; } = new();
        public List<CounterFormulaItem> ColorItems { get; set; } = new();
    }

    public class CounterFormulaItem
    {
        public int OidFunctionId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public int Weight { get; set; } = 1;
    }
}
