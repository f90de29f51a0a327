/*
 * Normalises collected readings along two paths. Calculate picks a strategy by method number and
 * derives a page count and toner levels from values keyed by name. CalculateToner maps each
 * colour's configured level OID, together with a max OID or a fixed capacity, to a percentage. The
 * engine owns a map from method number to strategy, built in the constructor and open to
 * RegisterStrategy; nothing else is shared between calls. The two paths number their methods
 * differently: the strategy map serves Calculate, and the switch in CalculateTonerLevel serves
 * CalculateToner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OjX.Core.Models;
using BRIRETO.Services.Calculators;

namespace BRIRETO.Services.Calculators
{
    /// <summary>
    /// 프린터 데이터 계산 엔진
    /// SSOT 원칙에 따라 수집된 OID 데이터를 정규화하여 전송
    /// </summary>
    public class PrinterDataCalculationEngine
    {
        /// <summary>
        /// One shared strategy instance per method number. Method 5 is not in the map, because
        /// Calculate builds a fresh custom-formula strategy for it on each call.
        /// </summary>
        private readonly Dictionary<int, ICounterCalculationStrategy> _strategies;

        public PrinterDataCalculationEngine()
        {
            _strategies = new Dictionary<int, ICounterCalculationStrategy>
            {
                { 1, new DirectCalculationStrategy() },              // 직접값 사용
                { 2, new ColorAggregateCalculationStrategy() },      // 흑백+칼라 합산
                { 3, new ConsumptionBasedCalculationStrategy() },    // 토너 소비량 기반
                { 4, new MultiCounterCalculationStrategy() },        // 다중 카운터 합산
                { 31, new RemainCapacityBasedCalculationStrategy() } // 토너잔량 기반 (Lexmark)
            };
        }

        /// <summary>
        /// 계산방법 등록 (플러그인 방식 확장 가능)
        /// </summary>
        public void RegisterStrategy(int methodId, ICounterCalculationStrategy strategy)
        {
            // Indexer assignment adds or replaces an entry, so registering 2 overrides the
            // built-in colour aggregate. Registering 5 never takes effect, because Calculate
            // checks 5 before the map.
            _strategies[methodId] = strategy;
        }

        /// <summary>
        /// 수집된 원본 데이터를 정규화
        /// </summary>
        /// <param name="calculationMethodId">계산방법 코드 (1-30)</param>
        /// <param name="rawData">OID별 원본값</param>
        /// <param name="customFormula">사용자 정의 공식 (methodId 5일 때)</param>
        public CounterCalculationResult Calculate(int calculationMethodId, Dictionary<string, int?> rawData, string? customFormula = null)
        {
            // Resolves in order: 5 to a custom formula, then any registered number, otherwise the
            // direct method. An unknown number such as 30 is calculated as direct but still
            // recorded as 30 in the result.
            ICounterCalculationStrategy strategy;

            if (calculationMethodId == 5)
            {
                // Only the counter formula is passed, so for method 5 the toner value is always
                // null.
                strategy = new CustomFormulaCalculationStrategy(customFormula);
            }
            else if (_strategies.TryGetValue(calculationMethodId, out var selected))
            {
                strategy = selected;
            }
            else
            {
                // 알 수 없는 methodId면 Direct로 폴백
                strategy = new DirectCalculationStrategy();
            }

            var counter = strategy.CalculateCounter(rawData);
            // The strategy's single toner value is stored as the black level whatever colour it
            // came from. For the colour methods, it is the lowest of the four levels.
            var tonerBlack = strategy.CalculateToner(rawData);

            // Cyan, magenta and yellow are copied raw from the input rather than computed by the
            // strategy. BlackPrintCount and ColorPrintCount are left null.
            var result = new CounterCalculationResult
            {
                TotalPrintCount = counter,
                BlackTonerLevel = tonerBlack,
                CyanTonerLevel = rawData.TryGetValue("CyanTonerLevel", out var c) ? c : null,
                MagentaTonerLevel = rawData.TryGetValue("MagentaTonerLevel", out var m) ? m : null,
                YellowTonerLevel = rawData.TryGetValue("YellowTonerLevel", out var y) ? y : null,
                CalculationMethodId = calculationMethodId
            };

            return result;
        }

        /// <summary>
        /// TonerCalculationInfo를 사용하여 토너 수준 계산
        /// </summary>
        /// <param name="tonerCalcInfo">토너 계산 설정 정보</param>
        /// <param name="oidValues">수집된 OID 값들</param>
        public TonerLevelResult CalculateToner(TonerCalculationInfo tonerCalcInfo, Dictionary<string, int?> oidValues)
        {
            // A colour is computed only when its level OID is configured. Colours without one stay
            // null in the result.
            var result = new TonerLevelResult
            {
                CalculationMethodId = tonerCalcInfo.CalculationMethodId,
                CalculationMethod = tonerCalcInfo.CalculationMethod
            };

            // 각 토너 색상별 계산
            if (!string.IsNullOrEmpty(tonerCalcInfo.BlackTonerLevelOid))
            {
                // The ?? never applies, because the check above already excludes null and empty
                // values.
                var blackTonerOid = tonerCalcInfo.BlackTonerLevelOid ?? "";
                result.BlackTonerLevel = CalculateTonerLevel(
                    tonerCalcInfo.CalculationMethodId,
                    blackTonerOid,
                    tonerCalcInfo.BlackTonerMaxOid,
                    tonerCalcInfo.BlackMaxCapacity,
                    oidValues);
            }

            if (!string.IsNullOrEmpty(tonerCalcInfo.CyanTonerLevelOid))
            {
                var cyanTonerOid = tonerCalcInfo.CyanTonerLevelOid ?? "";
                result.CyanTonerLevel = CalculateTonerLevel(
                    tonerCalcInfo.CalculationMethodId,
                    cyanTonerOid,
                    tonerCalcInfo.CyanTonerMaxOid,
                    tonerCalcInfo.CyanMaxCapacity,
                    oidValues);
            }

            if (!string.IsNullOrEmpty(tonerCalcInfo.MagentaTonerLevelOid))
            {
                var magentaTonerOid = tonerCalcInfo.MagentaTonerLevelOid ?? "";
                result.MagentaTonerLevel = CalculateTonerLevel(
                    tonerCalcInfo.CalculationMethodId,
                    magentaTonerOid,
                    tonerCalcInfo.MagentaTonerMaxOid,
                    tonerCalcInfo.MagentaMaxCapacity,
                    oidValues);
            }

            if (!string.IsNullOrEmpty(tonerCalcInfo.YellowTonerLevelOid))
            {
                var yellowTonerOid = tonerCalcInfo.YellowTonerLevelOid ?? "";
                result.YellowTonerLevel = CalculateTonerLevel(
                    tonerCalcInfo.CalculationMethodId,
                    yellowTonerOid,
                    tonerCalcInfo.YellowTonerMaxOid,
                    tonerCalcInfo.YellowMaxCapacity,
                    oidValues);
            }

            return result;
        }

        private int? CalculateTonerLevel(int calculationMethodId, string levelOid, string? maxOid, int? maxCapacity, Dictionary<string, int?> oidValues)
        {
            // A level OID that is missing, or holds null, gives null for that colour.
            if (!oidValues.TryGetValue(levelOid, out var level) || !level.HasValue)
                return null;

            // When the max OID is not found, max stays null. Methods 1, 2, 7 and 8 then return
            // null, while method 3 uses the fixed maxCapacity instead.
            oidValues.TryGetValue(maxOid ?? "", out var max);

            // Worked cases: method 1 with level 45 and max 60 gives 75, and method 2 reads the
            // level as consumed, so 15 of 60 gives 75. Method 3 with level 300 and capacity 1200
            // gives 25, method 5 with 873 gives 87, and method 6 with 30 gives 70. Methods 1, 2,
            // 3, 7 and 8 are not clamped to 0 to 100, and any unlisted number yields null.
            return calculationMethodId switch
            {
                0 => CalculateDirect(level.Value),
                1 => max.HasValue && max.Value > 0 ? (int)Math.Round((double)level.Value * 100 / max.Value) : null,
                2 => max.HasValue && max.Value > 0 ? (int)Math.Round((double)(max.Value - level.Value) * 100 / max.Value) : null,
                3 => maxCapacity.HasValue && maxCapacity.Value > 0 ? (int)Math.Round((double)level.Value * 100 / maxCapacity.Value) : null,
                4 => CalculateCustomRange(level.Value),
                5 => Math.Max(0, Math.Min(100, level.Value / 10)),
                6 => Math.Max(0, Math.Min(100, 100 - level.Value)),
                7 => max.HasValue && max.Value > 0 ? (int)Math.Round((double)level.Value * 100 / max.Value) : null,
                8 => max.HasValue && max.Value > 0 ? (int)Math.Round((double)level.Value * 100 / max.Value) : null,
                _ => null
            };
        }

        /// <summary>
        /// Matches case-insensitively after ToLowerInvariant and maps paired aliases to the same
        /// ID; for example "MaxAndUsed" gives 2. Unknown names fall back to the same ID as
        /// "direct".
        /// </summary>
        public static int ResolveTonerCalculationMethodId(string calculationMethod)
        {
            return calculationMethod.ToLowerInvariant() switch
            {
                "direct" or "percentage" => 0,
                "maxandremaining" or "maxandcurrent" => 1,
                "maxandused" or "currentonly" => 2,
                "capacitybased" => 3,
                "customrange" => 4,
                "tenthspercentage" => 5,
                "reversepercentage" => 6,
                "weightbased" => 7,
                "volumecapacitybased" => 8,
                _ => 0
            };
        }

        /// <summary>
        /// Maps -3 to 100 and -2 to 20. It treats -1, and anything else outside 0 to 100, as
        /// unknown (null) and passes 0 to 100 through unchanged.
        /// </summary>
        private int? CalculateDirect(int value)
        {
            return value switch
            {
                -3 => 100,
                -2 => 20,
                -1 => null,
                >= 0 and <= 100 => value,
                _ => null
            };
        }

        /// <summary>
        /// The explicit 0 case and the 1 to 100 range together cover what CalculateDirect covers,
        /// so both methods return the same value for every input.
        /// </summary>
        private int? CalculateCustomRange(int value)
        {
            return value switch
            {
                -3 => 100,
                -2 => 20,
                0 => 0,
                >= 1 and <= 100 => value,
                _ => null
            };
        }
    }

    /// <summary>
    /// 계산 결과 (정규화된 데이터)
    /// </summary>
    public class CounterCalculationResult
    {
        /// <summary>전체 인쇄매수 (정규화값)</summary>
        public int TotalPrintCount { get; set; }

        /// <summary>흑백 인쇄매수 (방식에 따라 다를 수 있음)</summary>
        public int? BlackPrintCount { get; set; }

        /// <summary>칼라 인쇄매수</summary>
        public int? ColorPrintCount { get; set; }

        /// <summary>토너 잔량 (흑색)</summary>
        public int? BlackTonerLevel { get; set; }

        /// <summary>토너 잔량 (시안)</summary>
        public int? CyanTonerLevel { get; set; }

        /// <summary>토너 잔량 (마젠타)</summary>
        public int? MagentaTonerLevel { get; set; }

        /// <summary>토너 잔량 (옐로우)</summary>
        public int? YellowTonerLevel { get; set; }

        /// <summary>계산방법 ID</summary>
        public int CalculationMethodId { get; set; }
    }

    /// <summary>
    /// 토너 수준 계산 결과
    /// </summary>
    public class TonerLevelResult
    {
        /// <summary>
        /// Copied from the configuration, in the numbering of CalculateTonerLevel rather than that
        /// of the strategy map.
        /// </summary>
        public int CalculationMethodId { get; set; }
        public string CalculationMethod { get; set; } = "";
        /// <summary>
        /// Each level is a percentage. It is null when its OID is not configured, its reading is
        /// missing, or the method cannot compute it.
        /// </summary>
        public int? BlackTonerLevel { get; set; }
        public int? CyanTonerLevel { get; set; }
        public int? MagentaTonerLevel { get; set; }
        public int? YellowTonerLevel { get; set; }
    }
}
