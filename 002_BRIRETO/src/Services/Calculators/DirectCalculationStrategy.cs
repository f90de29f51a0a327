/*
 * Turns one printer's raw readings, keyed by names such as TotalPrintCount or BlackTonerLevel,
 * into one page count and one toner percentage, with one class per calculation method. Each class
 * implements CalculateCounter and CalculateToner of ICounterCalculationStrategy and reads only the
 * dictionary passed in. Apart from the two formulas the custom class holds, nothing is kept
 * between calls. For counters, a missing key and a null value both count as 0. The toner methods
 * return null when nothing usable is present. The calculation engine picks one of these classes by
 * method number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRETO.Services.Calculators
{
    /// <summary>
    /// 계산방법 1: 직접값 사용
    /// 기계에서 이미 계산된 값을 그대로 사용
    /// - 전체매수, 토너수준 등
    /// </summary>
    public class DirectCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// Any value held by TotalPrintCount is returned as is, including 0. Only when that key is
        /// absent or null does the method fall back to the larger of the black and colour counts,
        /// so black 1200 and colour 300 give 1200, not their sum.
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // 전체매수가 OID로 수집된 경우 우선 사용
            if (rawData.TryGetValue("TotalPrintCount", out var total) && total.HasValue)
            {
                return total.Value;
            }

            // 없으면 흑백 + 칼라 중 더 큰 값 (Laser1처럼 하나만 계산값인 경우)
            var black = rawData.TryGetValue("BlackPrintCount", out var b) ? b ?? 0 : 0;
            var color = rawData.TryGetValue("ColorPrintCount", out var c) ? c ?? 0 : 0;

            return Math.Max(black, color);
        }

        /// <summary>
        /// Only the black level is read. A missing, null or negative reading gives null. Any value
        /// from 0 upward passes through unchanged, including values above 100.
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            // 흑백만 지원하는 경우 BlackTonerLevel 사용
            if (rawData.TryGetValue("BlackTonerLevel", out var black) && black.HasValue)
            {
                if (black.Value >= 0)
                    return black.Value;
            }

            // 값이 없으면 null
            return null;
        }
    }

    /// <summary>
    /// 계산방법 2: 흑백+칼라 합산
    /// 흑백 인쇄매수 + 칼라 인쇄매수
    /// </summary>
    public class ColorAggregateCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// Missing or null counts are 0, so black 500 alone gives 500, and black 500 with colour
        /// 120 gives 620.
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            var black = rawData.TryGetValue("BlackPrintCount", out var b) ? b ?? 0 : 0;
            var color = rawData.TryGetValue("ColorPrintCount", out var c) ? c ?? 0 : 0;

            return black + color;
        }

        /// <summary>
        /// Missing or null colour levels count as 0, and when all four are 0 the result is null.
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            // 4색 토너 중 최소값 (Brother MFC-9670CDN 등)
            var black = rawData.TryGetValue("BlackTonerLevel", out var k) ? k ?? 0 : 0;
            var cyan = rawData.TryGetValue("CyanTonerLevel", out var c) ? c ?? 0 : 0;
            var magenta = rawData.TryGetValue("MagentaTonerLevel", out var m) ? m ?? 0 : 0;
            var yellow = rawData.TryGetValue("YellowTonerLevel", out var y) ? y ?? 0 : 0;

            // 4색 모두 0이면 null (Epson WF-C5790 등 Printer-MIB 토너 OID 미지원)
            if (black == 0 && cyan == 0 && magenta == 0 && yellow == 0)
                return null;

            // Zero and negative levels are dropped before taking the minimum, so levels 80, 0, 35
            // and 60 give 35. If every level is negative the list is empty and the result is null.
            var levels = new[] { black, cyan, magenta, yellow }.Where(v => v > 0).ToList();
            return levels.Any() ? levels.Min() : null;
        }
    }

    /// <summary>
    /// 계산방법 3: 토너 소비량 기반
    /// 토너잔량 = (토너최대용량 - 토너소비량) / 토너최대용량 × 100
    /// 일부 프린터는 시작시 토너 용량 값을 가지고 있고, 출력하면서 토너 소모량 OID를 변경시킴
    /// 따라서, 시작시의 토너 잔량의 절대치에서 소비량을 차감하여 잔량값을 구해냄
    /// </summary>
    public class ConsumptionBasedCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// The page count is the raw consumption reading itself, not scaled by the maximum, and is
        /// 0 when that reading is absent or null.
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // 토너소비량 (페이지 수 추정)
            return rawData.TryGetValue("TonerLevelUsed", out var used) ? used ?? 0 : 0;
        }

        /// <summary>
        /// Both TonerLevelMax and TonerLevelUsed must be present and non-null, and the maximum must
        /// not be 0, because it is the divisor. Otherwise the result is null.
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            // 토너최대용량 vs 토너소비량
            var max = rawData.TryGetValue("TonerLevelMax", out var m) ? m : null;
            var used = rawData.TryGetValue("TonerLevelUsed", out var u) ? u : null;

            if (max == null || used == null) return null;
            if (max == 0) return null;

            // 잔량 = (최대용량 - 소비량) / 최대용량 × 100
            int remain = max.Value - used.Value;
            // Consumption above the maximum clamps the remainder to 0, so the result never drops
            // below 0 percent.
            if (remain < 0) remain = 0;

            // Integer division truncates, so max 3000 and used 1000 give 2000 * 100 / 3000 = 66.
            // The Min only comes into play when used is negative, which pushes the remainder above
            // the maximum.
            return Math.Min(remain * 100 / max.Value, 100);
        }
    }

    /// <summary>
    /// 계산방법 31: 토너잔량 기반 (Lexmark C950DE, XC4240)
    /// - 잔여페이지-OID / 전체페이지-OID = 토너잔량 비율
    /// - 토너-OID / 토너전체페이지-OID = 토너잔량 비율 (라벨 프린터 대상)
    /// - 전체매수: TotalPrintCount 또는 흑백+칼라 합산
    /// </summary>
    public class RemainCapacityBasedCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// A TotalPrintCount of 0 or below counts as absent here, unlike in the direct method, and
        /// the black and colour counts are summed instead. For example, total 0, black 700 and
        /// colour 50 give 750.
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // 1. 전체매수 우선 사용
            int total = rawData.TryGetValue("TotalPrintCount", out var t) ? t ?? 0 : 0;
            if (total > 0) return total;

            // 2. 없으면 흑백 + 칼라 합산
            int black = rawData.TryGetValue("BlackPrintCount", out var b) ? b ?? 0 : 0;
            int color = rawData.TryGetValue("ColorPrintCount", out var c) ? c ?? 0 : 0;

            return black + color;
        }

        /// <summary>
        /// Tries three sources in order and returns the first that applies. Each result is kept
        /// within 0 to 100, and the method returns null when none applies.
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            var level = rawData.TryGetValue("TonerLevel", out var l) ? l : null;
            var max = rawData.TryGetValue("TonerLevelMax", out var m) ? m : null;

            // 방식 1: 잔량/최대용량 비율 (Lexmark C950DE 등)
            if (level != null && max != null && max.Value > 0)
            {
                // Level 450 over max 1500 gives 30. If TonerLevel is present but the max is
                // missing or 0, the method moves on to the next check.
                int percent = level.Value * 100 / max.Value;
                return Math.Max(0, Math.Min(100, percent));
            }

            // 방식 2: 이미 백분율로 측정하는 프린터 (Brother or any)
            if (level != null && level.Value >= 0 && level.Value <= 100)
            {
                // A level with no usable max counts as a percentage only when it is already
                // between 0 and 100. A larger raw level goes on to the page-based check.
                return level.Value;
            }

            // 방식 3: 잔여페이지/전체페이지 기반 (라벨 프린터 대상)
            var remain = rawData.TryGetValue("TonerRemainPages", out var r) ? r : null;
            var total = rawData.TryGetValue("TonerTotalPages", out var tp) ? tp : null;

            if (remain != null && total != null && total.Value > 0)
            {
                // Remaining 2500 of 10000 pages gives 25. A missing value, or a total of 0, ends
                // with null.
                int percent = remain.Value * 100 / total.Value;
                return Math.Max(0, Math.Min(100, percent));
            }

            return null;
        }
    }

    /// <summary>
    /// 계산방법 4: 전체매수+스캔+팩스 합산
    /// 흑백+칼라+팩스+복사+스캔
    /// </summary>
    public class MultiCounterCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// Sums five counters, each 0 when missing or null. Black 1000, colour 200, fax 10, copy
        /// 300 and scan 50 give 1560.
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            var black = rawData.TryGetValue("BlackPrintCount", out var b) ? b ?? 0 : 0;
            var color = rawData.TryGetValue("ColorPrintCount", out var c) ? c ?? 0 : 0;
            var fax = rawData.TryGetValue("FaxCount", out var f) ? f ?? 0 : 0;
            var copy = rawData.TryGetValue("CopyCount", out var cp) ? cp ?? 0 : 0;
            var scan = rawData.TryGetValue("ScanCount", out var s) ? s ?? 0 : 0;

            return black + color + fax + copy + scan;
        }

        /// <summary>
        /// Uses the same lowest-positive rule as the colour aggregate method, without the all-zero
        /// check. Four zeros still give null, because the filtered list is empty.
        /// </summary>
        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            var black = rawData.TryGetValue("BlackTonerLevel", out var k) ? k ?? 0 : 0;
            var cyan = rawData.TryGetValue("CyanTonerLevel", out var c) ? c ?? 0 : 0;
            var magenta = rawData.TryGetValue("MagentaTonerLevel", out var m) ? m ?? 0 : 0;
            var yellow = rawData.TryGetValue("YellowTonerLevel", out var y) ? y ?? 0 : 0;

            var levels = new[] { black, cyan, magenta, yellow }.Where(v => v > 0).ToList();
            return levels.Any() ? levels.Min() : null;
        }
    }

    /// <summary>
    /// 계산방법 5: 사용자 정의 공식
    /// 고급 사용자가 직접 공식 입력 (SQL 함수 또는 표현식)
    /// 예: OID_BlackPrintCount + OID_ColorPrintCount
    /// </summary>
    public class CustomFormulaCalculationStrategy : ICounterCalculationStrategy
    {
        /// <summary>
        /// Expression with OID_ placeholders for the page count. When it is null or blank, black
        /// plus colour is used.
        /// </summary>
        private readonly string? _counterFormula;
        /// <summary>
        /// Expression for the toner percentage. When it is null or blank, CalculateToner returns
        /// null.
        /// </summary>
        private readonly string? _tonerFormula;

        public CustomFormulaCalculationStrategy(string? counterFormula = null, string? tonerFormula = null)
        {
            _counterFormula = counterFormula;
            _tonerFormula = tonerFormula;
        }

        /// <summary>
        /// Without a formula the result equals the colour aggregate sum. With a formula, the result
        /// is whatever EvaluateFormula yields, and a formula that cannot be evaluated throws.
        /// </summary>
        public int CalculateCounter(Dictionary<string, int?> rawData)
        {
            // 커스텀 공식이 없으면 기본값 합산
            if (string.IsNullOrWhiteSpace(_counterFormula))
            {
                var black = rawData.TryGetValue("BlackPrintCount", out var b) ? b ?? 0 : 0;
                var color = rawData.TryGetValue("ColorPrintCount", out var c) ? c ?? 0 : 0;
                return black + color;
            }

            // 사용자 정의 공식 평가 (간단한 구현)
            return EvaluateFormula(_counterFormula, rawData)
                ?? throw new FormatException($"카운터 공식을 계산할 수 없습니다: {_counterFormula}");
        }

        public int? CalculateToner(Dictionary<string, int?> rawData)
        {
            if (string.IsNullOrWhiteSpace(_tonerFormula))
                return null;

            var result = EvaluateFormula(_tonerFormula, rawData);
            // A result outside 0 to 100, or a failed evaluation (null), becomes null.
            return result >= 0 && result <= 100 ? result : null;
        }

        private int? EvaluateFormula(string formula, Dictionary<string, int?> rawData)
        {
            try
            {
                // 간단한 치환 방식
                string expanded = formula;
                
                // Each collected key is substituted case-insensitively as a whole word, so
                // OID_TonerLevel leaves OID_TonerLevelMax alone, with null values written as 0.
                // With BlackPrintCount 900 and ColorPrintCount 100, OID_BlackPrintCount +
                // OID_ColorPrintCount becomes 900 + 100, which Compute evaluates to 1000.
                foreach (var kvp in rawData)
                {
                    // OID_{키} 형식 처리
                    expanded = System.Text.RegularExpressions.Regex.Replace(
                        expanded,
                        $@"OID_{kvp.Key}\b",
                        (kvp.Value ?? 0).ToString(),
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }

                // 수식 평가 (System.Data.DataTable의 Compute 활용)
                var dt = new System.Data.DataTable();
                // DataTable.Compute evaluates the substituted text as an arithmetic expression
                // without a row filter. Convert.ToInt32 rounds a fractional result to the nearest
                // integer. Parse, conversion and overflow errors all end in the catch below.
                return Convert.ToInt32(dt.Compute(expanded, null) ?? 0);
            }
            catch
            {
                // Any exception yields null, so a failure is never taken for a real zero.
                return null;
            }
        }
    }
}
