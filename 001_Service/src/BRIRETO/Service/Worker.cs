/*
 * Runs an endless collection loop. Each cycle loads settings and the stored printer list,
 * refreshes each printer's OID mappings, reads its counters, and after a good reading refreshes
 * contract details at most once every 24 hours. The whole list is then saved, and printers with a
 * good reading are uploaded one by one with bounded, linearly delayed retries. Printer objects are
 * changed in place, so status, counter data, rejection tracking and contract fields all ride on
 * the same list. Rejections that match a permanent reason, or that outlast the grace period, drop
 * the printer from the list, which is saved again after the uploads.
 */
using OjX.Core.Models;
using OjX.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BRIRETO.Service
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly IStorageService _storageService;
        private readonly ICounterCollectionService _counterCollectionService;
        private readonly IPrinterApiService _printerApiService;

        // 🔧 상수 정의 및 설정 로드
        private readonly int _uploadMaxRetries;
        private readonly int _uploadRetryBaseDelayMs;
        private readonly int _rejectionGracePeriodDays;
        private readonly int _cycleErrorDelayMinutes;
        /// <summary>
        /// Used only when neither BRIRETO_API_BASE_URL nor ApiSettings:BaseUrl holds a non-blank
        /// value.
        /// </summary>
        private const string DEFAULT_BASE_URL = "https://printer-counter.example";

        // 🎯 계약 정보 갱신 주기 (24시간)
        private readonly TimeSpan _contractUpdateInterval = TimeSpan.FromHours(24);

        public Worker(
            ILogger<Worker> logger,
            IStorageService storageService,
            ICounterCollectionService counterCollectionService,
            IPrinterApiService printerApiService,
            IConfiguration configuration)
        {
            _logger = logger;
            _storageService = storageService;
            _counterCollectionService = counterCollectionService;
            _printerApiService = printerApiService;

            // 설정 파일에서 값 읽기 (없으면 기본값)
            _uploadMaxRetries = GetIntSetting(configuration, "ServicePolicy:UploadMaxRetries", 3);
            _uploadRetryBaseDelayMs = GetIntSetting(configuration, "ServicePolicy:UploadRetryBaseDelayMs", 2000);
            _rejectionGracePeriodDays = GetIntSetting(configuration, "ServicePolicy:RejectionGracePeriodDays", 7);
            _cycleErrorDelayMinutes = GetIntSetting(configuration, "ServicePolicy:CycleErrorDelayMinutes", 1);

            // 환경 변수 우선 확인
            string? envBaseUrl = Environment.GetEnvironmentVariable("BRIRETO_API_BASE_URL");
            if (string.IsNullOrWhiteSpace(envBaseUrl))
            {
                envBaseUrl = configuration["ApiSettings:BaseUrl"];
            }

            var baseUrl = string.IsNullOrWhiteSpace(envBaseUrl) ? DEFAULT_BASE_URL : envBaseUrl;
            
            // API 서비스에 BaseURL 즉시 설정
            _printerApiService.SetBaseUrl(baseUrl);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("=== BRIRETO Counter Collection Service 시작 ===");
            _logger.LogInformation("시작 시간: {time}", DateTimeOffset.Now);

            // 서비스 시작 후 안정화를 위해 3초 대기
            await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The cycle returns the interval it just read, so a changed
                    // AutoCollectIntervalMinutes takes effect only after the current wait ends.
                    int nextIntervalMinutes = await ExecuteCollectionCycleAsync(stoppingToken);
                    
                    // 다음 수집 주기까지 대기
                    await Task.Delay(TimeSpan.FromMinutes(nextIntervalMinutes), stoppingToken);
                }
                catch (Exception ex)
                {
                    // Any exception escaping a cycle is logged, and the loop waits
                    // _cycleErrorDelayMinutes instead of the normal interval. On shutdown, the
                    // cancelled delay in the try is caught here, and the delay below then throws
                    // at once, which ends ExecuteAsync.
                    _logger.LogError(ex, "❌ 수집 주기 중 오류 발생");
                    
                    // 오류 시 설정된 시간 후 재시도
                    await Task.Delay(TimeSpan.FromMinutes(_cycleErrorDelayMinutes), stoppingToken);
                }
            }
        }

        private async Task<int> ExecuteCollectionCycleAsync(CancellationToken ct)
        {
            _logger.LogInformation("");
            _logger.LogInformation("=== 카운터 수집 주기 시작 ===");

            // 1. 수집 간격 설정 확인
            var settings = await _storageService.LoadSettingsAsync();
            // Missing settings or a missing interval give 30 minutes. This value is returned even
            // when there are no printers.
            int collectInterval = settings?.AutoCollectIntervalMinutes ?? 30;
            
            _logger.LogInformation("릴리즈 모드 - 수집 간격: {interval}분 (설정파일)", collectInterval);

            // 2. 저장된 프린터 목록 로드
            var printers = await _storageService.LoadPrintersAsync();
            _logger.LogInformation("프린터 수: {count}대", printers?.Count ?? 0);

            // A null or empty list skips collection, saving and upload entirely.
            if (printers != null && printers.Any())
            {
                // 3. 각 프린터 수집 루프
                foreach (var printer in printers)
                {
                    // Stopping mid-loop leaves later printers untouched, but the partly updated
                    // list is still saved and uploaded below.
                    if (ct.IsCancellationRequested) break;
                    await CollectPrinterCountersAsync(printer, printers, ct);
                }

                // 4. 수집 결과 로컬 저장
                await _storageService.SavePrintersAsync(printers);
                _logger.LogInformation("프린터 정보 로컬 저장 완료");

                // 5. 서버 전송
                _logger.LogInformation("");
                _logger.LogInformation("서버 전송 시작...");
                // MemberId is null when no settings were loaded, and it is passed through
                // unchanged.
                await UploadCountersToServerAsync(printers, settings?.MemberId, ct);

                // 6. 거부 추적 및 제거 결과 저장
                await _storageService.SavePrintersAsync(printers);
            }

            _logger.LogInformation("=== 카운터 수집 주기 완료 ===");
            _logger.LogInformation("다음 수집까지 {interval}분 대기...", collectInterval);
            
            return collectInterval;
        }

        /// <summary>
        /// Exceptions raised after the OID step are caught below. They mark the printer "오류" and
        /// let the loop go on to the next printer. The full list is passed only so that refreshed
        /// mappings can be saved at once.
        /// </summary>
        private async Task CollectPrinterCountersAsync(Printer printer, List<Printer> printers, CancellationToken ct)
        {
            try
            {
                // 수집 전 OID 매핑 정보 갱신 시도
                bool oidUpdated = await TryUpdateOidMappingsAsync(printer, ct);
                // The whole list is saved so that new mappings persist even if the counter read
                // that follows throws.
                if (oidUpdated)
                {
                    // 갱신된 OID 정보(매핑, 토너계산법, 수식)를 로컬 저장소에 즉시 동기화
                    await _storageService.SavePrintersAsync(printers);
                }

                _logger.LogInformation("  수집 시작: [{id}] {name} ({ip})", 
                    printer.Id, printer.Name ?? "이름없음", printer.IpAddress ?? "IP없음");

                // 상태를 "수집 중"으로 설정
                SetPrinterStatus(printer, "수집 중");

                // 핵심 로직: 실제 SNMP 수집 수행
                var counterData = await _counterCollectionService.CollectCountersAsync(printer);
                printer.CounterData = counterData;
                // LastCollectedAt takes the reading's own timestamp, not the current time.
                printer.LastCollectedAt = counterData.CollectedAt;

                // 수집 결과에 따른 상태 즉시 반영
                ApplyCollectionStatus(printer, counterData);

                // 수집 성공 시 계약 정보 갱신 체크
                if (counterData.IsSuccess)
                {
                    // Runs only after a good reading, so unreachable printers keep their previous
                    // contract data.
                    await TryUpdateContractInfoAsync(printer, ct);
                }
                else
                {
                    _logger.LogWarning("    ❌ 수집 실패: {error}", counterData.ErrorMessage ?? "알 수 없는 오류");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "    ❌ 수집 중 예외 발생: {name}", printer.Name);
                SetPrinterStatus(printer, "오류");
            }
        }

        /// <summary>
        /// 수집된 데이터를 서버로 전송합니다. (설정에 기반한 재시도 및 흐름 제어 포함)
        /// </summary>
        private async Task UploadCountersToServerAsync(List<Printer> printers, int? memberId, CancellationToken ct)
        {
            try
            {
                // Only printers whose latest reading succeeded are sent. Failed or never-collected
                // printers are skipped and cannot be removed this cycle.
                var printersToUpload = printers.Where(p => p.CounterData != null && p.CounterData.IsSuccess).ToList();

                if (!printersToUpload.Any())
                {
                    _logger.LogWarning("  전송할 데이터가 없습니다 (수집 성공한 프린터 없음)");
                    return;
                }

                _logger.LogInformation("  전송 대상: {count}대", printersToUpload.Count);

                int successCount = 0;
                int failCount = 0;

                foreach (var printer in printersToUpload)
                {
                    if (ct.IsCancellationRequested) break;

                    // Uploads are sequential, so the total time grows with the number of printers
                    // times the retry delays.
                    bool success = await UploadPrinterWithRetryAsync(printer, memberId, ct);

                    if (success)
                    {
                        successCount++;
                    }
                    else
                    {
                        failCount++;
                        // 영구 거부 또는 유예 기간 만료 시 리스트에서 제거
                        string? rejectionMsg = printer.LastRejectionReason;
                        // A blank reason means no server rejection is recorded, so the printer is
                        // kept. An attempt that ends in an exception never sets this field.
                        if (!string.IsNullOrWhiteSpace(rejectionMsg) && ShouldRemovePrinter(printer, rejectionMsg))
                        {
                            _logger.LogWarning("  ⚠️ 프린터 제거됨: {name} (사유: {reason})", printer.Name, rejectionMsg);
                            // Removing from printers does not disturb this loop, because the loop
                            // walks printersToUpload, which is a separate list.
                            printers.Remove(printer);
                        }
                    }
                }

                // Any single success logs a summary. Otherwise an error is logged, including when
                // cancellation stopped the loop before any upload.
                if (successCount > 0)
                {
                    _logger.LogInformation("  ✓ 서버 전송 완료: 성공 {success}대, 실패 {fail}대", successCount, failCount);
                }
                else
                {
                    _logger.LogError("  ❌ 서버 전송 최종 실패: 모든 프린터 전송 실패");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "  ❌ 서버 전송 중 예상치 못한 오류 발생");
            }
        }

        /// <summary>
        /// Makes up to _uploadMaxRetries attempts. With the defaults of 3 and 2000 ms, a failure on
        /// attempt 1 waits 2000 ms, a failure on attempt 2 waits 4000 ms, and a failure on attempt
        /// 3 returns false without waiting. A rejected reply containing a permanent token or
        /// "SubscriptionExpired" stops the attempts at once.
        /// </summary>
        private async Task<bool> UploadPrinterWithRetryAsync(Printer printer, int? memberId, CancellationToken ct)
        {
            int attempt = 1;
            while (attempt <= _uploadMaxRetries)
            {
                try
                {
                    // A printer without a ServerId is sent with id 0.
                    int printerId = printer.ServerId ?? 0;
                    _logger.LogDebug("  전송 데이터: MemberId={memberId}, PrinterId={printerId}, InstanceId={instanceId}, Name={name}",
                        memberId, printerId, printer.InstanceId, printer.Name);

                    var result = await _printerApiService.UploadCounterDataAsync(
                        memberId,
                        printerId,
                        printer.IsServerIdentityVerified,
                        printer.InstanceId,
                        printer.SiteId,
                        printer.SerialNumber,
                        printer.ComputerName,
                        printer.Name,
                        printer.IpAddress,
                        printer.CounterData
                    );

                    if (result.Success)
                    {
                        _logger.LogInformation("  ✓ 업로드 성공: {name} (PrinterId={id})", printer.Name, printerId);
                        // A success clears grace-period tracking, so a later rejection starts a
                        // fresh grace period.
                        ResetRejectionCounters(printer);
                        return true;
                    }
                    else
                    {
                        string reason = result.Message ?? "Unknown";
                        printer.LastRejectionReason = reason;
                        // The reason and date are recorded on every rejected reply, so the caller
                        // sees the last server message.
                        printer.LastRejectionDate = DateTime.Now;
                        
                        _logger.LogWarning("  프린터 {name} 전송 실패 (시도 {attempt}/{max}): {message}", 
                            printer.Name, attempt, _uploadMaxRetries, reason);
                            
                        // 영구적인 거부 사유거나 구독 만료 관련이면 즉시 중단
                        if (attempt >= _uploadMaxRetries || IsPermanentRejection(reason) || reason.Contains("SubscriptionExpired"))
                        {
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception is retried like a rejection but records no rejection reason or
                    // date.
                    _logger.LogWarning(ex, "  프린터 {name} 전송 오류 (시도 {attempt}/{max})", printer.Name, attempt, _uploadMaxRetries);
                }
                
                if (attempt < _uploadMaxRetries)
                {
                    // If cancellation happens during this wait, the wait throws. The exception
                    // leaves the method and is caught by UploadCountersToServerAsync as an
                    // unexpected error.
                    await Task.Delay(_uploadRetryBaseDelayMs * attempt, ct);
                }
                attempt++;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the server answers with success and at least one mapping.
        /// Printers missing a manufacturer or model are skipped without a call. Any failure keeps
        /// the existing mappings.
        /// </summary>
        private async Task<bool> TryUpdateOidMappingsAsync(Printer printer, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return false;

            var manufacturer = printer.Manufacturer;
            var model = printer.Model;

            if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model))
                return false;

            try
            {
                _logger.LogInformation("    [OID 갱신] 수집 전 재조회: {name} ({mfr} {model})", printer.Name, manufacturer, model);

                var result = await _printerApiService.LookupOidsAsync(manufacturer, model);

                if (result?.Success == true && result.OidMappings?.Any() == true)
                {
                    // The mappings, toner calculation and formula are replaced as a set, so a null
                    // TonerCalculation or CounterFormula in the reply overwrites the old value.
                    printer.OidMappings = result.OidMappings;
                    printer.TonerCalculation = result.TonerCalculation;
                    printer.CounterFormula = result.CounterFormula;
                    // This timestamp is in UTC, while rejection dates are in local time.
                    printer.LastOidUpdateAt = DateTime.UtcNow;

                    _logger.LogInformation("    ✓ OID 갱신 완료: {count}개 매핑", printer.OidMappings.Count);
                    return true;
                }

                _logger.LogWarning("    ❌ OID 갱신 실패: {name}", printer.Name);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "    ❌ OID 갱신 중 오류 발생: {name}", printer.Name);
                return false;
            }
        }

        /// <summary>
        /// First fills a missing InstanceId from storage. It then fetches contract details when the
        /// last refresh is absent or at least 24 hours old. A null reply or an exception leaves the
        /// old contract and timestamp, so the next good reading tries again.
        /// </summary>
        private async Task TryUpdateContractInfoAsync(Printer printer, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return;

            // 1. [회복] InstanceId 재보정
            if (string.IsNullOrWhiteSpace(printer.InstanceId))
            {
                try
                {
                    string? restoredInstanceId = _storageService.GetInstanceId(printer);
                    if (!string.IsNullOrWhiteSpace(restoredInstanceId))
                    {
                        printer.InstanceId = restoredInstanceId;
                        _logger.LogInformation("    [계약 갱신] InstanceId 재보정: {name}", printer.Name);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "    [계약 갱신] InstanceId 재보정 실패: {name}", printer.Name);
                }
            }

            // With neither identifier there is nothing to look up, so the age check is skipped.
            if (string.IsNullOrEmpty(printer.InstanceId) && string.IsNullOrEmpty(printer.SerialNumber))
            {
                return;
            }

            // 2. [판단] 갱신 필요 여부 확인
            bool shouldUpdate = !printer.LastContractUpdateAt.HasValue || 
                               (DateTime.UtcNow - printer.LastContractUpdateAt.Value) >= _contractUpdateInterval;

            if (shouldUpdate)
            {
                try
                {
                    _logger.LogInformation("    [계약 갱신] 체크: {name}", printer.Name);
                    
                    var contractInfo = await _printerApiService.GetPrinterContractAsync(
                        printer.InstanceId,
                        printer.SerialNumber,
                        printer.SiteId);

                    if (contractInfo != null)
                    {
                        printer.ContractInfo = contractInfo;
                        // The timestamp advances only on a non-null reply.
                        printer.LastContractUpdateAt = DateTime.UtcNow;
                        _logger.LogInformation("    ✓ 계약 정보 갱신 완료: {contractName}", contractInfo.ContractName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "    ❌ 계약 정보 갱신 중 오류 발생: {name}", printer.Name);
                }
            }
        }

        private bool IsPermanentRejection(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return false;
            string[] permanentTokens = { "Deleted", "PrinterInactive", "MemberInactive" };
            // This is a case-insensitive substring match, so both "printerinactive" and "Error:
            // Deleted" count as permanent.
            return permanentTokens.Any(t => reason.AsSpan().Contains(t.AsSpan(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 프린터를 제거해야 하는지 판단합니다. (영구 거부 또는 유예 기간 만료)
        /// </summary>
        private bool ShouldRemovePrinter(Printer printer, string reason)
        {
            // 1. 영구적인 거부 사유는 즉시 제거
            if (IsPermanentRejection(reason)) return true;

            // 2. 유예 기간 체크
            if (!printer.FirstRejectionDate.HasValue)
            {
                // The grace period is measured from the first time this check runs for the
                // printer, not from the server's reply time.
                printer.FirstRejectionDate = DateTime.Now;
                _logger.LogInformation("    [거부 추적] 유예 시작: {name}", printer.Name);
            }

            // Only whole days count. With a 7-day grace period, 6 days 23 hours gives 6 and the
            // printer stays, and removal comes once 7 full days have passed.
            int daysPassed = (DateTime.Now - printer.FirstRejectionDate.Value).Days;
            if (daysPassed >= _rejectionGracePeriodDays)
            {
                _logger.LogWarning("    [거부 추적] 유예 기간 종료 ({days}일): {name}", _rejectionGracePeriodDays, printer.Name);
                return true;
            }

            _logger.LogInformation("    [거부 추적] 유예 중 ({currentDays}/{totalDays}일): {name} - {reason}", daysPassed, _rejectionGracePeriodDays, printer.Name, reason);
            // While the printer is kept, the same reason is stored again and the rejection date is
            // refreshed.
            printer.LastRejectionDate = DateTime.Now;
            printer.LastRejectionReason = reason;
            
            return false;
        }

        private void ResetRejectionCounters(Printer printer)
        {
            // The fields are touched only when there is tracking to clear, so the reset message is
            // logged once per recovery.
            if (printer.ConsecutiveRejectionCount > 0 || printer.FirstRejectionDate != null)
            {
                _logger.LogInformation("    [거부 추적] 카운터 및 유예 리셋: {name}", printer.Name);
                printer.ConsecutiveRejectionCount = 0;
                printer.FirstRejectionDate = null;
                printer.LastRejectionDate = null;
                printer.LastRejectionReason = null;
            }
        }

        /// <summary>
        /// 수집 결과에 따른 상태를 즉시 반영합니다.
        /// </summary>
        private void ApplyCollectionStatus(Printer printer, PrinterCounterData counterData)
        {
            if (counterData.IsSuccess)
            {
                SetPrinterStatus(printer, "온라인");
                _logger.LogInformation("    ✓ 수집 성공 - Total: {total}, 흑백: {bw}, 컬러: {color}",
                    counterData.TotalPrintCount ?? 0,
                    counterData.BlackPrintCount ?? 0,
                    counterData.ColorPrintCount ?? 0);
            }
            else
            {
                // 수집 실패 시 응답 여부에 따라 오프라인/수집실패 구분
                SetPrinterStatus(printer, counterData.IsReachable ? "수집실패" : "오프라인");
            }
        }

        /// <summary>
        /// 프린터 상태를 설정합니다.
        /// </summary>
        private static void SetPrinterStatus(Printer printer, string status)
        {
            printer.Status = status;
        }

        /// <summary>
        /// 설정에서 정수를 읽어오는 유틸리티입니다.
        /// </summary>
        private static int GetIntSetting(IConfiguration configuration, string key, int defaultValue)
        {
            var value = configuration[key];
            // Example: "0", "-5", "abc" or a missing key all give defaultValue, while "10" gives
            // 10.
            return int.TryParse(value, out int result) && result > 0 ? result : defaultValue;
        }
    }
}
