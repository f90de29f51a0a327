/*
 * Converts toner readings into a 0–100 remaining percentage, with -1 meaning the value could not
 * be computed. The method-name overload dispatches on a string. It sends the value either to the
 * string overload, which treats the number as a percentage and maps special negative codes, or to
 * the capacity formula level*100/max clamped to 0–100. The three-string overload prefers the
 * remaining value over the used one. All formulas use integer division, so results round down.
 */
using System;

namespace BRIRETO.Services
{
    /// <summary>
    /// 토너 잔량 계산 서비스
    /// </summary>
    public static class TonerCalculator
    {
        /// <summary>
        /// 계산 방법을 사용하여 토너 잔량 계산 (퍼센트)
        /// </summary>
        /// <param name="method">계산 방법 (Direct, CapacityBased, MaxAndUsed 등)</param>
        /// <param name="level">현재 레벨</param>
        /// <param name="max">최대 용량</param>
        /// <returns>계산된 퍼센트 (0-100), 계산 실패 시 -1</returns>
        public static int CalculatePercent(string method, int level, int max)
        {
            try
            {
                // A zero or negative max is replaced by 100 rather than failing, so the
                // capacity-based methods then read level as out of 100.
                if (max <= 0) max = 100; // 기본값

                switch (method)
                {
                    case "Direct":
                        // 이미 퍼센트 값
                        return CalculatePercent(level.ToString());

                    case "MaxAndRemaining":
                    // Example: level 350 with max 700 gives 350*100/700 = 50.
                    case "CapacityBased":
                        // 레벨/최대값 → 퍼센트 변환
                        return CalculateTonerPercentFromCapacity(level, max);

                    // Here level is the amount used: level 200 with max 1000 leaves 800, which
                    // gives 80.
                    case "MaxAndUsed":
                        // 사용량/최대값의 역 → 잔량 퍼센트
                        var remaining = max - level;
                        return CalculateTonerPercentFromCapacity(remaining, max);

                    case "CustomRange":
                        // 사용자 지정 범위
                        if (max > 0)
                        {
                            // Same formula as the capacity case. A negative level is clamped to 0
                            // by the outer Math.Max instead of beforehand.
                            return Math.Max(0, Math.Min(100, (level * 100) / max));
                        }
                        break;

                    default:
                        // 기본값: 직접 퍼센트 변환
                        return CalculatePercent(level.ToString());
                }

                return CalculatePercent(level.ToString());
            }
            catch (Exception)
            {
                // Any exception becomes -1, the same code the string overload uses for unparsable
                // input.
                return -1;
            }
        }

        /// <summary>
        /// 문자열 값과 계산 방법을 사용하여 토너 잔량 계산
        /// </summary>
        public static int CalculatePercent(string calcMethod, string used, string remain)
        {
            // SNMP에서 읽은 값 파싱
            if (int.TryParse(remain, out var remainValue) && remainValue != -1)
            {
                // Remaining is tried first. Any value other than -1 is treated as a percentage,
                // including the -3 and -2 codes, which map to 100 and 20.
                return CalculatePercent("Direct", remainValue, 100);
            }
            
            if (int.TryParse(used, out var usedValue) && usedValue != -1)
            {
                // Used is read as out of 100, so used 30 gives 70.
                return CalculatePercent("MaxAndUsed", usedValue, 100);
            }

            // Reached when both strings are unparsable or equal -1.
            return -1;
        }

        /// <summary>
        /// 문자열 값을 퍼센트로 변환
        /// </summary>
        public static int CalculatePercent(string value)
        {
            // Text that is not an integer skips every branch and returns -1.
            if (int.TryParse(value, out var num))
            {
                // 실제 퍼센트가 0-100 범위 내인 경우
                if (num >= 0 && num <= 100)
                    return num;
                
                // 특별 값 처리
                if (num == -3) return 100;  // OK (충분함)
                if (num == -2) return 20;   // 낮음 (20%)
                if (num == -1) return 0;    // 없음 (0%)
                
                // 유효하지 않은 값
                if (num < 0) return 0;
                // Values above 100 clamp to 100, so "150" gives 100; other negatives such as -5
                // became 0 on the line above.
                if (num > 100) return 100;
            }
            
            return -1;
        }

        /// <summary>
        /// 용량 기반 토너 퍼센트 계산
        /// </summary>
        /// <param name="tonerLevel">현재 토너 레벨</param>
        /// <param name="tonerLevelMax">최대 토너 용량</param>
        /// <returns>0-100 범위의 토너 잔량 퍼센트</returns>
        public static int CalculateTonerPercentFromCapacity(int tonerLevel, int tonerLevelMax)
        {
            // Returns -1 for a non-positive maximum, unlike the method-name overload, which
            // substitutes 100.
            if (tonerLevelMax <= 0)
                return -1; // 계산 불가

            var safeCurrent = tonerLevel < 0 ? 0 : tonerLevel;
            // Integer division rounds down: 1 of 3 gives 33.
            int percent = (safeCurrent * 100) / tonerLevelMax;

            return Math.Max(0, Math.Min(100, percent));
        }

        /// <summary>
        /// 페이지 기반 토너 퍼센트 계산
        /// </summary>
        /// <param name="remainPages">남은 페이지 수</param>
        /// <param name="totalPages">총 페이지 수 (예상)</param>
        /// <returns>0-100 범위의 토너 잔량 퍼센트</returns>
        public static int CalculateTonerPercentFromPages(int remainPages, int totalPages)
        {
            if (totalPages <= 0)
                return -1; // 계산 불가

            // Remaining pages are first clamped into 0..totalPages. 1500 of 6000 gives 25, and
            // 7000 of 6000 gives 100.
            if (remainPages < 0) remainPages = 0;
            if (remainPages > totalPages) remainPages = totalPages;

            int percent = (remainPages * 100) / totalPages;
            return Math.Max(0, Math.Min(100, percent));
        }

        /// <summary>
        /// 사용량 기반 토너 퍼센트 계산
        /// </summary>
        public static int CalculateTonerPercentFromUsed(int tonerLevelUsed, int tonerLevelMax)
        {
            // The remainder goes to the capacity formula, so 300 used of 1000 returns 70.
            return CalculateTonerPercentFromCapacity(tonerLevelMax - tonerLevelUsed, tonerLevelMax);
        }
    }
}
