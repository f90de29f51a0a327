/*
 * Evaluates a printer model's counter formula (CounterFormula JSON as the server sends it) over
 * counter readings keyed by OID function id. Black pages are the sum of counter x Weight over
 * BlackItems, colour pages likewise over ColorItems, and the total is black + colour. A function
 * id with no reading counts as 0. JSON property names match case-insensitively; a JSON null
 * formula counts as an empty one. FormulaToDisplayString renders the formula for the diagnostic
 * screens, e.g. "흑백 = Mono + Large Mono x2 | 컬러 = Color".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using OjX.Core.Models;

namespace OjX.Core.Services.Calculators
{
    public static class CounterCalculator
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// 수식 JSON으로 전체 매수(흑백 + 컬러)를 계산
        /// </summary>
        public static long CalculateFromFormula(string formulaJson, Dictionary<int, long> oidValues)
        {
            var formula = Parse(formulaJson);
            return CalculateBlack(formula, oidValues) + CalculateColor(formula, oidValues);
        }

        /// <summary>
        /// 흑백 매수 = Σ counter[OidFunctionId] × Weight (BlackItems)
        /// </summary>
        public static long CalculateBlack(CounterFormula formula, Dictionary<int, long> oidValues)
        {
            return Sum(formula.BlackItems, oidValues);
        }

        /// <summary>
        /// 컬러 매수 = Σ counter[OidFunctionId] × Weight (ColorItems)
        /// </summary>
        public static long CalculateColor(CounterFormula formula, Dictionary<int, long> oidValues)
        {
            return Sum(formula.ColorItems, oidValues);
        }

        /// <summary>
        /// Renders "흑백 = A + B x2 | 컬러 = C". An item shows its DisplayName, or "ID:n" when the
        /// name is blank, and its weight only when it is not 1; an empty side shows 0.
        /// </summary>
        public static string FormulaToDisplayString(string formulaJson)
        {
            var formula = Parse(formulaJson);
            return $"흑백 = {ItemsToText(formula.BlackItems)} | 컬러 = {ItemsToText(formula.ColorItems)}";
        }

        /// <summary>
        /// Reads the formula JSON; bad JSON throws JsonException.
        /// </summary>
        internal static CounterFormula Parse(string formulaJson)
        {
            return JsonSerializer.Deserialize<CounterFormula>(formulaJson, JsonOptions) ?? new CounterFormula();
        }

        private static long Sum(List<CounterFormulaItem>? items, Dictionary<int, long> oidValues)
        {
            if (items == null) return 0;

            long sum = 0;
            foreach (var item in items)
            {
                // 수집되지 않은 카운터는 0으로 계산
                if (oidValues.TryGetValue(item.OidFunctionId, out var value))
                {
                    sum += value * item.Weight;
                }
            }
            return sum;
        }

        private static string ItemsToText(List<CounterFormulaItem>? items)
        {
            if (items == null || items.Count == 0) return "0";

            return string.Join(" + ", items.Select(item =>
            {
                var name = string.IsNullOrWhiteSpace(item.DisplayName) ? $"ID:{item.OidFunctionId}" : item.DisplayName;
                return item.Weight == 1 ? name : $"{name} x{item.Weight}";
            }));
        }
    }
}
