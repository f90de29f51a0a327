/*
 * Collects SNMP data from a printer at one IP address in two phases and returns it as a flat list
 * of CollectedValue items. It first reads the standard sysObjectID value (v1, then v2c) to learn
 * the device's enterprise number, then walks the MIB-2 subtree. Next it walks one enterprise
 * subtree for each target chosen by BuildEnterpriseTargets, at most two at a time, and merges
 * those results so no OID appears twice. Every walk uses the same fallback of v1 GETNEXT, then v2c
 * GETBULK, then v2c GETNEXT, moving on whenever a step returns no items. GetValueAsync and
 * GetMultipleValuesAsync are standalone lookups that return null or leave out entries instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.Threading;

namespace BRIRETO.Services
{
    public class PrinterScanService
    {
        /// <summary>
        /// Community string used both by single-value GETs and by every walk; there is no parameter
        /// to override it.
        /// </summary>
        private const string DefaultCommunity = "public";
        private const int DefaultTimeout = 5000; // 5초 (RDP 환경 고려하여 여유있게)
        private const int DefaultRetries = 1;    // 재시도 1회 (총 2회 시도)
        private const int MaxConcurrentEnterpriseWalks = 2;       // 병렬 Walk 상한
        /// <summary>
        /// Passed into both options objects, including the GETNEXT ones, so every walk attempt
        /// carries the same repetition setting.
        /// </summary>
        private const int DefaultBulkMaxRepetitions = 10;
        private const string StandardOidRoot = "1.3.6.1.2.1"; // MIB-2: 시스템/인터페이스/프린터 MIB

        /// <summary>
        /// Performs the actual walks; one scanner instance is shared by the standard walk and all
        /// parallel enterprise walks of this service.
        /// </summary>
        private readonly OjX.Core.Services.SnmpPrinterScanner _scanner;

        public PrinterScanService()
        {
            _scanner = new OjX.Core.Services.SnmpPrinterScanner();
        }

        /// <summary>
        /// 표준 MIB-2 OID와 엔터프라이즈 OID를 모두 수집합니다.
        /// 1) 표준 OID Walk(1.3.6.1.2.1)
        /// 2) 엔터프라이즈 OID Walk
        /// 각 Walk는 v1 GETNEXT → v2c GETBULK → v2c GETNEXT 순으로 시도합니다.
        /// </summary>
        public async Task<List<Models.CollectedValue>> CollectAllDataAsync(
            string ipAddress,
            string manufacturer,
            Models.SearchMode searchMode,
            IProgress<string>? statusProgress = null,
            IProgress<int>? percentProgress = null)
        {
            // Returned even when a later step throws, so callers can receive partial results, for
            // example only the standard items if the enterprise phase fails.
            var allData = new List<Models.CollectedValue>();

            try
            {
                // === 1단계: 표준 OID Walk ===
                statusProgress?.Report("장비 정보 확인중");

                // Standard sysObjectID instance; its value names the vendor subtree and is only
                // used to pick enterprise walk targets.
                var detectOid = "1.3.6.1.2.1.1.2.0";
                var sysObjectId = await GetValueAsync(ipAddress, detectOid, Lextm.SharpSnmpLib.VersionCode.V1);
                
                // GetValueAsync turns every failure into null, so an unreachable v1 agent and an
                // empty answer both lead to the v2c retry.
                if (string.IsNullOrEmpty(sysObjectId))
                {
                    // v1 실패 시 v2c 시도
                    sysObjectId = await GetValueAsync(ipAddress, detectOid, Lextm.SharpSnmpLib.VersionCode.V2);
                }
                
                // A null result means no enterprise number was detected, and target selection then
                // relies on the manufacturer name alone.
                int? detectedId = OjX.Core.Services.PrinterOidConstants.ParseEnterpriseNumber(sysObjectId);

                // 실제로 성공적으로 수집된 버전을 기록할 변수
                var standardVersionStr = "v1"; // 기본값

                statusProgress?.Report("표준 OID 수집중 0개");
                // Percent moves only at fixed milestones (20 before the standard walk, 60 after
                // it, 100 at the end); nothing is reported while a walk is running.
                percentProgress?.Report(20);

                // Progress<T> posts its callback to the synchronization context captured when it
                // is created, so status text reaches the caller's thread when this runs on a UI
                // thread.
                IProgress<int> standardWalkProgress = new Progress<int>(count =>
                    statusProgress?.Report($"표준 OID 수집중 {count}개"));

                // The returned version is the one whose step produced items ("v1" or "v2c"), and
                // it is stamped on every standard item below.
                var (standardItems, standardSnmpVersion) = await WalkStandardOidsAsync(
                    StandardOidRoot,
                    "표준 OID 수집",
                    standardWalkProgress,
                    version => standardVersionStr = version);

                foreach (var (oid, value) in standardItems)
                {
                    allData.Add(new Models.CollectedValue
                    {
                        Oid = oid,
                        Value = value,
                        RawValue = value,
                        SnmpVersion = standardSnmpVersion
                    });
                }

                statusProgress?.Report($"표준 OID 수집 완료 - {allData.Count}개");
                percentProgress?.Report(60);

                // === 2단계: 엔터프라이즈 OID Walk (다중 회사 병렬 수집) ===
                const string enterpriseContext = "엔터프라이즈 OID 수집";
                FileLogger.Log($"[{nameof(PrinterScanService)}] ===== 엔터프라이즈 OID 수집 시작 =====");
                FileLogger.Log($"[{nameof(PrinterScanService)}] IP: {ipAddress}");
                FileLogger.Log($"[{nameof(PrinterScanService)}] 제조사명: '{manufacturer}'");

                var collectedEnterpriseData = new List<(string Oid, string Value, string SnmpVersion)>();
                // Limits concurrent enterprise walks to MaxConcurrentEnterpriseWalks; disposed
                // when the try block ends, after all walks have completed.
                using var enterpriseSemaphore = new SemaphoreSlim(MaxConcurrentEnterpriseWalks);

                var enterpriseTargets = BuildEnterpriseTargets(
                    detectedId,
                    manufacturer,
                    statusProgress);

                FileLogger.Log($"[{nameof(PrinterScanService)}] Enterprise 대상 결정 - detectedId: {detectedId?.ToString() ?? "null"}, targets: {string.Join(", ", enterpriseTargets.Select(target => $"{target.EnterpriseNumber}:{target.Source}"))}");

                if (enterpriseTargets.Count == 0)
                {
                    FileLogger.Log($"[{nameof(PrinterScanService)}] Enterprise 대상이 없어 Enterprise Walk를 생략합니다.");
                    statusProgress?.Report("추가 OID 수집 생략 (대상 없음)");
                }
                else
                {
                    // Keeps the latest count per enterprise number so the status shows a running
                    // total; for example walks at 30 and 45 items report 75. The lock is needed
                    // because callbacks from several walks can run at the same time when no
                    // synchronization context is present.
                    var enterpriseProgressCounts = new Dictionary<int, int>();
                    var enterpriseProgressLock = new object();

                    // Select is lazy; the ToList after the lambda starts every task at once, and
                    // each one waits on the semaphore. With five targets, two walks run and three
                    // wait.
                    var enterpriseTasks = enterpriseTargets.Select(async enterpriseTarget =>
                    {
                        await enterpriseSemaphore.WaitAsync();
                        try
                        {
                            // Each target's root sits under the standard enterprises arc
                            // 1.3.6.1.4.1.
                            var enterpriseRootOid = $"1.3.6.1.4.1.{enterpriseTarget.EnterpriseNumber}";

                            statusProgress?.Report("추가 OID 수집중");

                            IProgress<int> walkProgress = new Progress<int>(count =>
                            {
                                lock (enterpriseProgressLock)
                                {
                                    enterpriseProgressCounts[enterpriseTarget.EnterpriseNumber] = count;
                                    statusProgress?.Report($"추가 OID 수집중 {enterpriseProgressCounts.Values.Sum()}개");
                                }
                            });

                            try
                            {
                                // Context is the same label for every enterprise walk, so log
                                // lines tell targets apart only by root OID.
                                var walkResult = await WalkStandardOidsAsync(enterpriseRootOid, enterpriseContext, walkProgress);

                                var result = walkResult.Items
                                    .Select(item => (
                                        Oid: item.Oid,
                                        Value: item.Value,
                                        SnmpVersion: walkResult.SnmpVersion))
                                    .ToList();

                                FileLogger.Log($"[{nameof(PrinterScanService)}] Enterprise ID({enterpriseTarget.EnterpriseNumber}) 수집 완료: {enterpriseRootOid}, {walkResult.Items.Count}개, 버전: {walkResult.SnmpVersion}");
                                return result;
                            }
                            catch (Exception ex)
                            {
                                // Turning a failure into an empty list stops one bad target from
                                // faulting Task.WhenAll and discarding the other targets' results.
                                FileLogger.Log($"[{nameof(PrinterScanService)}] Enterprise ID({enterpriseTarget.EnterpriseNumber}) 수집 실패: {enterpriseRootOid}, {ex.Message}");
                                return new List<(string Oid, string Value, string SnmpVersion)>();
                            }
                        }
                        finally
                        {
                            // Released in finally so a failed walk still frees its slot for a
                            // waiting target.
                            enterpriseSemaphore.Release();
                        }
                    }).ToList();

                    // Task.WhenAll returns results in task order, which is target order, so the
                    // collected list keeps the order of the chosen targets.
                    foreach (var enterpriseData in await Task.WhenAll(enterpriseTasks))
                    {
                        collectedEnterpriseData.AddRange(enterpriseData);
                    }
                }

                // 병합: 서로 다른 엔터프라이즈 ID가 겹쳐도 OID 중복 없이 하나의 목록으로 합침
                if (collectedEnterpriseData.Count > 0)
                {
                    // For each OID the first entry in target order is kept along with its value
                    // and SNMP version; later duplicates are dropped.
                    var mergedEnterpriseData = collectedEnterpriseData
                        .GroupBy(item => item.Oid, StringComparer.Ordinal)
                        .Select(group => group.First())
                        .ToList();

                    foreach (var (oid, value, enterpriseSnmpVersion) in mergedEnterpriseData)
                    {
                        allData.Add(new Models.CollectedValue
                        {
                            Oid = oid,
                            Value = value,
                            RawValue = value,
                            SnmpVersion = enterpriseSnmpVersion
                        });
                    }

                    FileLogger.Log($"[{nameof(PrinterScanService)}] 엔터프라이즈 병합 완료 - 원본 {collectedEnterpriseData.Count}개, 중복 제거 후 {mergedEnterpriseData.Count}개");
                    statusProgress?.Report($"추가 OID 수집 완료 - {mergedEnterpriseData.Count}개");
                }
                else
                {
                    statusProgress?.Report("추가 OID 수집 실패 (데이터 없음)");
                }

                percentProgress?.Report(100);
                statusProgress?.Report("수집 결과 정리중");
                // Two reports in a row, so a listener that only shows the latest text sees the
                // final count.
                statusProgress?.Report($"수집 완료: {allData.Count}개 항목");
            }
            catch (Exception ex)
            {
                // Any exception outside the per-target handlers ends collection here; the method
                // still returns what allData held at that point.
                FileLogger.LogException(nameof(PrinterScanService) + ".CollectAllDataAsync", ex);
                statusProgress?.Report($"수집 실패: {ex.Message}");
            }

            return allData;

            // v1 GETNEXT -> v2c GETBULK -> v2c GETNEXT 순차로 Walk 시도합니다.
            // v1에서 성공하면 즉시 반환, v2c에서 점진적으로 시도하여 최대 3단계 폴백입니다.
            async Task<(List<(string Oid, string Value)> Items, string SnmpVersion)> WalkStandardOidsAsync(
                string rootOid,
                string context,
                IProgress<int>? walkProgress = null,
                Action<string>? onVersionChanged = null)
            {
                // Any exception, not only a timeout, yields an empty list. The TimedOut flag only
                // chooses which fallback log message is written.
                async Task<(List<(string Oid, string Value)> Items, bool TimedOut)> TryWalkAsync(
                    Lextm.SharpSnmpLib.VersionCode version,
                    OjX.Core.Services.SnmpWalkOptions walkOptions)
                {
                    try
                    {
                        // Uses ipAddress from the enclosing method, so this local function works
                        // only for the device that CollectAllDataAsync is scanning.
                        var items = await _scanner.WalkWithProgressAsync(ipAddress, DefaultCommunity, rootOid, version, walkProgress, walkOptions);
                        FileLogger.Log($"[{nameof(PrinterScanService)}] {context} Walk 완료 - Root: {rootOid}, Version: {version}, Mode: {walkOptions.ExecutionMode}, Count: {items.Count}");
                        return (items, false);
                    }
                    catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
                    {
                        FileLogger.Log($"[{nameof(PrinterScanService)}] {context} Walk 타임아웃 - Root: {rootOid}, Version: {version}, Mode: {walkOptions.ExecutionMode}, Error: {ex.Message}");
                        return (new List<(string Oid, string Value)>(), true);
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Log($"[{nameof(PrinterScanService)}] {context} Walk 예외 - Root: {rootOid}, Version: {version}, Mode: {walkOptions.ExecutionMode}, Error: {ex.Message}");
                        return (new List<(string Oid, string Value)>(), false);
                    }
                }

                // Called before each attempt, so the callback reports the version being tried
                // rather than one that has already succeeded.
                onVersionChanged?.Invoke("v1");

                var getNextWalkOptions = CreateWalkOptions(OjX.Core.Services.SnmpWalkExecutionMode.GetNext);
                var getBulkWalkOptions = CreateWalkOptions(OjX.Core.Services.SnmpWalkExecutionMode.GetBulk);

                // v1 GETNEXT: v1에서 성공하면 즉시 수집을 완료합니다.
                var v1Attempt = await TryWalkAsync(Lextm.SharpSnmpLib.VersionCode.V1, getNextWalkOptions);
                // Fallback depends on item count, not on errors, so an agent that answers v1 with
                // an empty subtree still gets both v2c attempts.
                if (v1Attempt.Items.Count > 0)
                {
                    return (v1Attempt.Items, "v1");
                }

                FileLogger.Log(v1Attempt.TimedOut
                    ? $"[{nameof(PrinterScanService)}] {context} v1 GETNEXT 타임아웃, v2c GETBULK 재시도: {rootOid}"
                    : $"[{nameof(PrinterScanService)}] {context} v1 GETNEXT 결과 0건, v2c GETBULK 재시도: {rootOid}");
                onVersionChanged?.Invoke("v2c");

                // v2c GETBULK
                var v2BulkAttempt = await TryWalkAsync(Lextm.SharpSnmpLib.VersionCode.V2, getBulkWalkOptions);
                if (v2BulkAttempt.Items.Count > 0)
                {
                    return (v2BulkAttempt.Items, "v2c");
                }

                FileLogger.Log(v2BulkAttempt.TimedOut
                    ? $"[{nameof(PrinterScanService)}] {context} v2c GETBULK 타임아웃, v2c GETNEXT 재시도: {rootOid}"
                    : $"[{nameof(PrinterScanService)}] {context} v2c GETBULK 결과 0건, v2c GETNEXT 재시도: {rootOid}");

                // v2c GETNEXT: 최후의 시도. GETNEXT Walk로 모든 OID 수집
                var v2Attempt = await TryWalkAsync(Lextm.SharpSnmpLib.VersionCode.V2, getNextWalkOptions);
                // Returned as "v2c" even when this last attempt is empty, so a walk that fails
                // completely still gives an empty list labelled v2c.
                return (v2Attempt.Items, "v2c");
            }
        }

        /// <summary>
        /// With a detected number, it returns candidates for the given manufacturer name first,
        /// then those for the manufacturer mapped from the detected number, if either gives any.
        /// Otherwise it falls back to a lookup by name alone. A blank name with no usable detection
        /// gives an empty list, and the enterprise phase is then skipped.
        /// </summary>
        private static List<EnterpriseTarget> BuildEnterpriseTargets(
            int? detectedEnterpriseId,
            string manufacturer,
            IProgress<string>? statusProgress)
        {
            var targets = new List<EnterpriseTarget>();
            var seen = new HashSet<int>();

            statusProgress?.Report("추가 OID 대상 확인중");

            if (detectedEnterpriseId.HasValue)
            {
                // The null-conditional call allows a null manufacturer even though the parameter
                // is declared non-nullable.
                var normalizedManufacturer = manufacturer?.Trim();
                if (!string.IsNullOrWhiteSpace(normalizedManufacturer))
                {
                    var normalizedCandidates = OjX.Core.Services.PrinterOidConstants.GetEnterpriseNumbers(normalizedManufacturer);
                    AddEnterpriseTargets(targets, seen, normalizedCandidates, normalizedManufacturer);
                    statusProgress?.Report("추가 OID 대상 확인중");
                }

                // The detected number itself is never added directly; only the candidate list for
                // its mapped manufacturer is used, so an unmapped number adds nothing.
                var detectedManufacturer = OjX.Core.Services.PrinterOidConstants.GetManufacturerByEnterpriseNumber(detectedEnterpriseId.Value);
                if (!string.IsNullOrWhiteSpace(detectedManufacturer))
                {
                    var candidates = OjX.Core.Services.PrinterOidConstants.GetEnterpriseNumbers(detectedManufacturer);
                    if (candidates.Count > 0)
                    {
                        AddEnterpriseTargets(targets, seen, candidates, detectedManufacturer);
                        statusProgress?.Report("추가 OID 대상 확인중");
                    }
                }

                // SNMP에서 읽은 제조사 coverage가 있으면 이름 OID보다 감지 결과를 우선합니다.
                if (targets.Count > 0)
                {
                    statusProgress?.Report("추가 OID 대상 확인 완료");
                    return targets;
                }

                statusProgress?.Report("추가 OID 대상 확인중");
            }

            // Reached when nothing was detected or detection gave no candidates; a blank name then
            // returns the empty list.
            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                return targets;
            }

            var search = manufacturer.Trim();
            var enterpriseNumbers = OjX.Core.Services.PrinterOidConstants.GetEnterpriseNumbers(search);
            AddEnterpriseTargets(targets, seen, enterpriseNumbers, search);
            return targets;
        }

        private static void AddEnterpriseTargets(
            ICollection<EnterpriseTarget> targets,
            ISet<int> seen,
            IEnumerable<int> enterpriseNumbers,
            string source)
        {
            foreach (var enterpriseNumber in enterpriseNumbers)
            {
                // HashSet.Add returns false for a number already added, so each enterprise number
                // is walked once and keeps the Source of its first occurrence.
                if (seen.Add(enterpriseNumber))
                {
                    targets.Add(new EnterpriseTarget(enterpriseNumber, source));
                }
            }
        }

        /// <summary>
        /// 특정 OID의 값을 조회합니다.
        /// </summary>
        /// <param name="ipAddress">IP 주소</param>
        /// <param name="oid">OID</param>
        /// <param name="version">SNMP 버전</param>
        /// <param name="timeout">타임아웃 (밀리초)</param>
        /// <returns>조회된 값</returns>
        public async Task<string?> GetValueAsync(
            string ipAddress,
            string oid,
            VersionCode version = VersionCode.V2,
            int? timeout = null)
        {
            try
            {
                // An unparsable address returns null without sending any packet.
                if (!IPAddress.TryParse(ipAddress, out var ip))
                {
                    return null;
                }

                // Standard SNMP agent port.
                var endpoint = new IPEndPoint(ip, 161);
                var community = new OctetString(DefaultCommunity);
                var objectId = new ObjectIdentifier(oid);

                // Messenger.Get is a blocking call, so it runs on the thread pool to keep the
                // caller's thread free while waiting up to the timeout (DefaultTimeout, 5000 ms,
                // when none is given).
                return await Task.Run(() =>
                {
                    try
                    {
                        var vars = new List<Variable> { new Variable(objectId) };
                        var result = Messenger.Get(
                            version,
                            endpoint,
                            community,
                            vars,
                            timeout ?? DefaultTimeout);

                        // A response without data is treated the same as a failure and gives null.
                        if (result.Count > 0 && result[0].Data != null)
                        {
                            return result[0].Data.ToString();
                        }
                    }
                    catch
                    {
                        // SNMP 실패 시 null 반환
                        return null;
                    }

                    return null;
                });
            }
            catch
            {
                // 전체 실패 시 null 반환
                return null;
            }
        }

        /// <summary>
        /// 여러 OID의 값을 한 번에 조회합니다.
        /// </summary>
        /// <param name="ipAddress">IP 주소</param>
        /// <param name="oids">OID 목록</param>
        /// <param name="version">SNMP 버전</param>
        /// <returns>조회된 값들의 딕셔너리 (OID -> Value)</returns>
        public async Task<Dictionary<string, string>> GetMultipleValuesAsync(
            string ipAddress,
            List<string?> oids,
            VersionCode version = VersionCode.V2)
        {
            // Queries run one after another, each with its own full timeout, so ten unreachable
            // OIDs can take about ten times DefaultTimeout.
            var results = new Dictionary<string, string>();

            foreach (var oid in oids)
            {
                var resolvedOid = oid ?? string.Empty;
                // Null and whitespace OIDs are skipped without a request.
                if (string.IsNullOrWhiteSpace(resolvedOid)) continue;

                var value = await GetValueAsync(ipAddress, resolvedOid, version);
                if (!string.IsNullOrEmpty(value))
                {
                    // Null or empty values are left out, so a missing key can mean failure or an
                    // empty value. A repeated OID is queried again and overwrites its entry.
                    results[resolvedOid] = value;
                }
            }

            return results;
        }

        /// <summary>
        /// Only the execution mode differs between the GETNEXT and GETBULK options objects.
        /// </summary>
        private static OjX.Core.Services.SnmpWalkOptions CreateWalkOptions(OjX.Core.Services.SnmpWalkExecutionMode executionMode)
        {
            return new OjX.Core.Services.SnmpWalkOptions
            {
                ExecutionMode = executionMode,
                BulkMaxRepetitions = DefaultBulkMaxRepetitions
            };
        }

        /// <summary>
        /// Source records which manufacturer name produced the number and is used only in the
        /// target log line.
        /// </summary>
        private sealed class EnterpriseTarget
        {
            public EnterpriseTarget(int enterpriseNumber, string source)
            {
                EnterpriseNumber = enterpriseNumber;
                Source = source;
            }

            public int EnterpriseNumber { get; }
            public string Source { get; }
        }
    }
}
