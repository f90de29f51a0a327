/*
 * Maps a maker name to its enterprise numbers by delegating to PrinterOidConstants, and writes
 * each call and its outcome through FileLogger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OjX.Core.Services;

namespace BRIRETO.Services
{
    /// <summary>
    /// 제조사별 Enterprise Number 매핑 (프린터 식별용)
    /// </summary>
    public static class EnterpriseNumbers
    {
        /// <summary>
        /// 제조사명으로 대표 Enterprise Number 조회
        /// </summary>
        public static int? GetEnterpriseNumber(string manufacturer)
        {
            // The first entry of the list counts as the representative number; an empty list gives
            // null.
            var numbers = GetEnterpriseNumbers(manufacturer);
            return numbers.Count > 0 ? numbers[0] : (int?)null;
        }

        /// <summary>
        /// 제조사명으로 가능한 Enterprise Number 목록 (공통 매핑)
        /// </summary>
        public static List<int> GetEnterpriseNumbers(string manufacturer)
        {
            FileLogger.Log($"[EnterpriseNumbers] GetEnterpriseNumbers 호출 - 입력: '{manufacturer}'");
            // Null, empty or whitespace-only names return an empty list, never null.
            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                FileLogger.Log("[EnterpriseNumbers] 제조사명이 비어 있어 빈 목록을 반환합니다.");
                return new List<int>();
            }

            // Only surrounding whitespace is removed here; any further matching is left to
            // PrinterOidConstants.
            var normalized = manufacturer.Trim();

            // 1) 공통 OID 상수의 Enterprise 매핑을 단일 소스로 사용
            // OID vendor 매핑 소스는 OjX.Core.PrinterOidConstants로 단일화
            var enterpriseFromCore = PrinterOidConstants.GetEnterpriseNumbers(normalized).Distinct().ToList();
            // Distinct drops repeated numbers but keeps first-seen order, so the representative
            // number is still the first one the core lookup returned.
            if (enterpriseFromCore.Count > 0)
            {
                FileLogger.Log($"[EnterpriseNumbers] 공통 매핑 사용: '{normalized}' -> {string.Join(", ", enterpriseFromCore)}");
                return enterpriseFromCore;
            }

            FileLogger.Log("[EnterpriseNumbers] 공통 매핑에서 일치하는 Enterprise 번호를 찾지 못해 빈 목록을 반환합니다.");
            return new List<int>();
        }
    }
}
