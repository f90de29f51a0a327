/*
 * Refreshes each printer's OID mappings and counter formula from the server once they are missing
 * or 24 hours old, judged by the timestamp stored on the Printer itself. SyncOidMappingsAsync
 * filters printers with ShouldSyncOids and looks each one up concurrently through OidLookupHelper.
 * It overwrites each printer's mappings, formula and LastOidUpdateAt in place, and returns whether
 * any printer's snapshot signature changed. ForceSyncAsync clears the timestamps first so every
 * printer qualifies. The status members return fixed values, and OidSyncStatus formats a status
 * for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIRETO.Models;

namespace BRIRETO.Services
{
    /// <summary>
    /// OID 매핑 동기화 서비스 (서버와 24시간 주기로 동기화)
    /// </summary>
    public class OidSyncService
    {

        private readonly IApiService _apiService;
        private const int SyncIntervalHours = 24;

        public OidSyncService(IApiService apiService)
        {
            _apiService = apiService;
        }

        /// <summary>
        /// OID 매핑 동기화가 필요한지 확인 (DB 필드 기반)
        /// </summary>
        public bool ShouldSyncOids(Printer printer)
        {
            if (printer == null) throw new ArgumentNullException(nameof(printer));

            // LastOidUpdateAt이 없거나, 24시간 이상 경과했거나, 매핑이 비어있으면 동기화 필요
            var timeSinceUpdate = printer.LastOidUpdateAt.HasValue
                ? DateTime.UtcNow - printer.LastOidUpdateAt.Value
                : TimeSpan.MaxValue;

            // Any one condition triggers a sync: no timestamp, no mappings, no counter formula, or
            // at least 24 hours since the UTC timestamp. For example, with mappings and a formula,
            // 23.5 hours gives false and 24.0 gives true.
            return !printer.LastOidUpdateAt.HasValue ||
                   !printer.OidMappings.Any() ||
                   string.IsNullOrEmpty(printer.CounterFormula) ||
                   timeSinceUpdate.TotalHours >= SyncIntervalHours;
        }

        /// <summary>
        /// OID 매핑이 없는 프린터 찾기 (자동 로드 대상)
        /// </summary>
        public List<Printer> FindPrintersWithoutOidMappings(List<Printer> printers)
        {
            // Unlike ShouldSyncOids, this ignores age and formula. It selects only printers with
            // no mappings at all and both identity fields set.
            return printers.Where(p =>
                !p.OidMappings.Any() &&
                !string.IsNullOrEmpty(p.Manufacturer) &&
                !string.IsNullOrEmpty(p.Model)
            ).ToList();
        }

        /// <summary>
        /// 프린터 목록의 OID 매핑 동기화 수행
        /// </summary>
        public async Task<bool> SyncOidMappingsAsync(List<Printer> printers)
        {
            // False covers both "nothing needed syncing" and "synced without changes"; true means
            // at least one printer's data differs.
            if (!printers.Any())
                return false;

            // Printers lacking a manufacturer or model are dropped here whatever ShouldSyncOids
            // would say.
            var printersToSync = printers.Where(p =>
                    !string.IsNullOrEmpty(p.Manufacturer) &&
                    !string.IsNullOrEmpty(p.Model) &&
                    ShouldSyncOids(p))
                .ToList();

            if (!printersToSync.Any())
                return false;

            int successCount = 0;
            int skipCount = 0;
            int failCount = 0;
            bool hasOidChanges = false;

            // Parallelism: 모든 프린터 OID 동기화를 동시에 처리 (순서 보장 불필요)
            var syncTasks = printersToSync.Select(async printer =>
            {
                // All lookups start at once with no concurrency limit. Each task writes only to
                // its own Printer object.
                var result = await SyncOidMappingForPrinterAsync(printer);
                return (printer.Name, result.Success, result.Message, result.HasChanges);
            });
            // SyncOidMappingForPrinterAsync catches its own exceptions, so WhenAll yields one
            // result per printer instead of faulting.
            var results = await Task.WhenAll(syncTasks);

            // 결과 처리: 메인 스레드에서 카운트 및 플래그 갱신
            foreach (var (name, success, message, hasChanges) in results)
            {
                if (success) successCount++;
                else if (message.Contains("이미")) skipCount++;
                else failCount++;

                // One changed printer is enough to make the whole call return true.
                if (hasChanges)
                {
                    hasOidChanges = true;
                }
            }

            return hasOidChanges;
        }

        /// <summary>
        /// 프린터의 OID 매핑 동기화
        /// </summary>
        private async Task<SyncResult> SyncOidMappingForPrinterAsync(Printer printer)
        {
            try
            {
                if (string.IsNullOrEmpty(printer.Manufacturer) || string.IsNullOrEmpty(printer.Model))
                {
                    return new SyncResult { Success = false, Message = "제조사 또는 모델 정보 없음" };
                }

                var lookupResponse = await OidLookupHelper.LookupWithFallbackAsync(
                    _apiService,
                    printer.Manufacturer,
                    printer.Model,
                    "OidSync");

                // When every fallback fails, the printer is left untouched, including
                // LastOidUpdateAt, so the next run selects it again.
                if (!OidLookupHelper.HasMappings(lookupResponse))
                {
                    return new SyncResult { Success = false, Message = "서버에 모델 정보 없음" };
                }

                var response = lookupResponse!;
                // The signature is taken before the overwrite so that the old and new states can
                // be compared afterwards.
                string oldSignature = BuildOidSnapshotSignature(printer);

                // OID 매핑 업데이트
                printer.OidMappings =
                    OidLookupHelper.ToLocalMappings(response.OidMappings ?? Enumerable.Empty<OidMappingDto>());

                // 카운터 수식 업데이트
                if (!string.IsNullOrEmpty(response.CounterFormula))
                {
                    // An empty formula from the server keeps the existing formula instead of
                    // blanking it.
                    printer.CounterFormula = response.CounterFormula;
                }

                // Stamped in UTC to match the UtcNow subtraction in ShouldSyncOids.
                printer.LastOidUpdateAt = DateTime.UtcNow;

                string newSignature = BuildOidSnapshotSignature(printer);
                // The timestamp is not part of the signature, so a sync that returns identical
                // data reports no change.
                bool hasChanges = !string.Equals(oldSignature, newSignature, StringComparison.Ordinal);

                return new SyncResult
                {
                    Success = true,
                    Message = $"{printer.OidMappings.Count}개 OID 로드",
                    HasChanges = hasChanges
                };
            }
            catch (Exception ex)
            {
                // Turning the exception into a result keeps one failing printer from affecting the
                // others in the batch.
                return new SyncResult { Success = false, Message = $"오류: {ex.Message}" };
            }
        }

        /// <summary>
        /// 동기화 상태 정보 반환 (고정값)
        /// </summary>
        public OidSyncStatus GetSyncStatus()
        {
            // 호출자는 Printer.LastOidUpdateAt 비교로 sync 필요 여부 판단.
            return new OidSyncStatus
            {
                LastSyncTime = DateTime.MinValue,
                TimeSinceLastSync = TimeSpan.Zero,
                NextSyncTime = DateTime.MinValue,
                TimeUntilNextSync = TimeSpan.Zero,
                IsSyncNeeded = false,
                SyncIntervalHours = SyncIntervalHours
            };
        }

        /// <summary>
        /// 마지막 동기화 시간 기록 (무시)
        /// </summary>
        public void SetLastSyncTime(DateTime lastSync)
        {
            // No-op
        }

        /// <summary>
        /// 마지막 동기화 시간 조회 (항상 MinValue)
        /// </summary>
        public DateTime GetLastSyncTime()
        {
            return DateTime.MinValue; // No-op
        }

        /// <summary>
        /// 사용자가 수동으로 동기화 트리거
        /// </summary>
        public async Task ForceSyncAsync(List<Printer> printers)
        {
            foreach (var printer in printers)
            {
                // A null timestamp makes ShouldSyncOids true, but printers without a manufacturer
                // or model are still filtered out.
                printer.LastOidUpdateAt = null;
            }
            await SyncOidMappingsAsync(printers);
        }

        private static string BuildOidSnapshotSignature(Printer printer)
        {
            // Sorting makes the signature independent of the order the server returns. Unit,
            // DisplayName and TonerCalculationMethod are not included, so changes limited to them
            // do not count.
            var orderedMappings = string.Join("|", printer.OidMappings
                .OrderBy(m => m.Priority)
                .ThenBy(m => m.Category)
                .ThenBy(m => m.FunctionName)
                .ThenBy(m => m.Oid)
                .Select(m => $"{m.Priority}:{m.Category}:{m.FunctionName}:{m.Oid}:{m.SnmpVersion}:{m.DataType}:{m.OidFunctionId}"));

            // The formula comes first, before "||", so a change to the formula alone also counts.
            return $"{printer.CounterFormula ?? string.Empty}||{orderedMappings}";
        }

        private class SyncResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public bool HasChanges { get; set; }
        }
    }

    /// <summary>
    /// 동기화 상태 정보
    /// </summary>
    public class OidSyncStatus
    {
        public DateTime LastSyncTime { get; set; }
        public TimeSpan TimeSinceLastSync { get; set; }
        public DateTime NextSyncTime { get; set; }
        public TimeSpan TimeUntilNextSync { get; set; }
        public bool IsSyncNeeded { get; set; }
        public int SyncIntervalHours { get; set; }

        public string StatusText
        {
            get
            {
                // MinValue marks "never synced". GetSyncStatus always sets it, so its status shows
                // the not-yet-synced text.
                if (LastSyncTime == DateTime.MinValue)
                    return "아직 동기화되지 않음";

                if (IsSyncNeeded)
                    return $"동기화 필요 (마지막: {TimeSinceLastSync.TotalHours:F1}시간 전)";

                return $"다음 동기화: {TimeUntilNextSync.TotalHours:F1}시간 후 " +
                       $"({NextSyncTime:yyyy-MM-dd HH:mm})";
            }
        }

        public int ProgressPercent
        {
            get
            {
                if (LastSyncTime == DateTime.MinValue)
                    return 0;

                var timeElapsed = TimeSinceLastSync.TotalHours;
                var syncInterval = SyncIntervalHours;
                // The elapsed share of the interval, capped at 100. For example, 18 of 24 hours
                // gives 75, and 30 hours gives 100.
                return Math.Min(100, (int)((timeElapsed / syncInterval) * 100));
            }
        }
    }
}
