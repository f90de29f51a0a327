/*
 * Schedules and runs printer counter collection. Two DispatcherTimers bound to the dispatcher
 * captured at construction drive it: the collection timer only raises CollectionTimerTicked, and a
 * subscriber decides whether to call CollectNowAsync, while the one-second timer re-raises
 * StateChanged so listeners can refresh a countdown from NextCollectionTime. CollectNowAsync
 * handles the printers one by one, refreshing OID mappings, reading counters and refreshing site,
 * department and contract data. It then uploads the successful readings, split by endpoint, and
 * merges the results, and the rejected server IDs drive removals from its working list.
 * _isCollecting, _isAutoCollecting and _nextCollectionTime are shared between the timers and a
 * running collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using BRIRETO.Models;
using BRIRETO.Services.Abstractions;
using OjX.Core.Services;
using OjX.Core.Models;
using Printer = BRIRETO.Models.Printer;

namespace BRIRETO.Services
{
    /// <summary>
    /// 자동 수집 서비스 구현체
    /// </summary>
    public class AutoCollectionService : IAutoCollectionService, IDisposable
    {
        private readonly ICounterCollectionService _counterCollectionService;
        private readonly IApiService _apiService;
        private readonly ILocalStorageService _localStorageService;
        /// <summary>
        /// Fires every _intervalMinutes while auto-collecting, but its Tick only announces that a
        /// run is due and does not collect by itself.
        /// </summary>
        private readonly DispatcherTimer _collectionTimer;
        /// <summary>
        /// Ticks once a second and is used only to re-raise StateChanged while auto-collecting.
        /// </summary>
        private readonly DispatcherTimer _uiTimer;
        /// <summary>
        /// Captured from the constructing thread, so both timers tick on that thread; build the
        /// service on the UI thread if handlers touch UI objects.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        
        private bool _isAutoCollecting;
        /// <summary>
        /// Guards against overlapping runs; it is set at the start of CollectNowAsync, cleared in
        /// its finally block and checked by the timer tick.
        /// </summary>
        private bool _isCollecting;
        /// <summary>
        /// Default interval; IntervalMinutes later accepts only positive values.
        /// </summary>
        private int _intervalMinutes = 30;
        /// <summary>
        /// Local-time estimate of the next run, set by Start, by an interval change while running,
        /// and after each completed run.
        /// </summary>
        private DateTime _nextCollectionTime;
        /// <summary>
        /// A printer rejected for a non-permanent reason stays until this many whole days have
        /// passed since its first rejection.
        /// </summary>
        private const int REJECTION_GRACE_PERIOD_DAYS = 7;
        /// <summary>
        /// Contract data is fetched again at most once per this span unless forced, measured
        /// against UTC timestamps.
        /// </summary>
        private readonly TimeSpan _contractUpdateInterval = TimeSpan.FromHours(24);
        private bool _disposed;

        /// <summary>
        /// Rejects null dependencies and creates both timers stopped, so nothing ticks until Start
        /// is called.
        /// </summary>
        public AutoCollectionService(
            ICounterCollectionService counterCollectionService,
            IApiService apiService,
            ILocalStorageService localStorageService)
        {
            _counterCollectionService = counterCollectionService ?? throw new ArgumentNullException(nameof(counterCollectionService));
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _localStorageService = localStorageService ?? throw new ArgumentNullException(nameof(localStorageService));
            _dispatcher = Dispatcher.CurrentDispatcher;
            _collectionTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
            {
                Interval = TimeSpan.FromMinutes(_intervalMinutes)
            };
            _collectionTimer.Tick += OnCollectionTimerTick;
            _uiTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _uiTimer.Tick += OnUiTimerTick;
        }

        #region Public Properties

        public bool IsAutoCollecting
        {
            get => _isAutoCollecting;
            // Raises StateChanged only on an actual transition, so repeated Start or Stop calls do
            // not notify twice.
            private set
            {
                if (_isAutoCollecting != value)
                {
                    _isAutoCollecting = value;
                    StateChanged?.Invoke(this, new AutoCollectionStateChangedEventArgs(_isAutoCollecting, _intervalMinutes));
                }
            }
        }

        public bool IsCollecting
        {
            get => _isCollecting;
            // Raises no event; listeners learn about a run only through CollectionProgress and
            // CollectionCompleted.
            private set
            {
                _isCollecting = value;
            }
        }

        public int IntervalMinutes
        {
            get => _intervalMinutes;
            // Zero, negative or unchanged values are ignored without any notice. A change while
            // running moves NextCollectionTime to now plus the new value: setting 10 at 14:00
            // gives 14:10. StateChanged fires even when auto-collection is off.
            set
            {
                if (value > 0 && _intervalMinutes != value)
                {
                    _intervalMinutes = value;
                    _collectionTimer.Interval = TimeSpan.FromMinutes(value);
                    
                    if (IsAutoCollecting)
                    {
                        _nextCollectionTime = DateTime.Now.AddMinutes(value);
                    }
                    StateChanged?.Invoke(this, new AutoCollectionStateChangedEventArgs(_isAutoCollecting, _intervalMinutes));
                }
            }
        }

        public DateTime NextCollectionTime => _nextCollectionTime;

        #endregion

        #region Events

        public event EventHandler<AutoCollectionStateChangedEventArgs>? StateChanged;
        public event EventHandler<CollectionProgressEventArgs>? CollectionProgress;
        public event EventHandler<CollectionCompletedEventArgs>? CollectionCompleted;
        public event EventHandler? CollectionTimerTicked;

        #endregion

        #region Public Methods

        /// <summary>
        /// Does nothing if already running. It reapplies the interval before starting both timers,
        /// and the first collection tick comes one full interval later, not immediately.
        /// </summary>
        public void Start()
        {
            if (IsAutoCollecting) return;

            _collectionTimer.Interval = TimeSpan.FromMinutes(_intervalMinutes);
            _collectionTimer.Start();
            _uiTimer.Start();
            
            _nextCollectionTime = DateTime.Now.AddMinutes(_intervalMinutes);
            IsAutoCollecting = true;
        }

        /// <summary>
        /// Stops both timers; a run already in progress is not cancelled and still completes.
        /// </summary>
        public void Stop()
        {
            if (!IsAutoCollecting) return;

            _collectionTimer.Stop();
            _uiTimer.Stop();
            IsAutoCollecting = false;
        }

        /// <summary>
        /// Returns at once if a run is active. It updates the printer objects in place (status,
        /// counter data, contract and rejection fields), while removals apply only to the list
        /// built here. A failure for one printer is counted, not thrown.
        /// </summary>
        public async Task CollectNowAsync(IEnumerable<Printer> printers, bool forceContractUpdate = false)
        {
            if (IsCollecting) return;
            
            // Builds the list once; this copy is saved, reported on and trimmed of rejected
            // printers, so the caller's collection keeps its members.
            var printerList = printers.ToList();
            if (printerList.Count == 0)
            {
                // Empty input reports zero counts without touching IsCollecting or the next
                // collection time.
                CollectionCompleted?.Invoke(this, new CollectionCompletedEventArgs(0, 0, 0, false, "수집할 프린터가 없습니다.", null));
                return;
            }
            
            IsCollecting = true;
            int successCount = 0;
            int failCount = 0;
            var dataList = new List<PrinterDataDto>();

            try
            {
                for (int i = 0; i < printerList.Count; i++)
                {
                    var printer = printerList[i];
                    try
                    {
                        // The whole working list is saved whenever one printer's OID data changes,
                        // so N printers with new mappings cause N saves.
                        if (await TryUpdateOidMappingsAsync(printer))
                        {
                            await _localStorageService.SavePrintersAsync(printerList);
                        }

                        printer.Status = "수집 중";
                        
                        // The index is reported one-based: the first of 5 printers shows 1 of 5.
                        CollectionProgress?.Invoke(this, new CollectionProgressEventArgs(
                            i + 1, printerList.Count, printer.Name ?? "Unknown", $"수집 중: {printer.Name}"));

                        // LastCollectedAt comes from the reading itself, so it changes even when
                        // the collection failed.
                        var counterData = await _counterCollectionService.CollectCountersAsync(printer);
                        printer.CounterData = counterData;
                        printer.LastCollectedAt = counterData.CollectedAt;

                        // There are three outcomes: success, unreachable (IsReachable is false),
                        // and any other failure.
                        if (counterData.IsSuccess)
                        {
                            printer.Status = "온라인";
                            successCount++;
                            
                            // 계약 정보 조회: 서버 ID, 사업장 ID와 식별 정보(InstanceId 또는 SerialNumber)가 있을 때
                            if (printer.ServerId.HasValue && 
                                printer.SiteId.HasValue && 
                                (!string.IsNullOrEmpty(printer.InstanceId) || !string.IsNullOrEmpty(printer.SerialNumber)))
                            {
                                // 계약 정보 갱신 주기 확인 (24시간)
                                bool shouldUpdateContract = false;
                                // Example: a contract updated 23 hours ago is skipped and one
                                // updated 25 hours ago is fetched again; a printer never updated,
                                // or a forced run, always fetches.
                                if (forceContractUpdate || !printer.LastContractUpdateAt.HasValue)
                                {
                                    shouldUpdateContract = true;
                                }
                                else if ((DateTime.UtcNow - printer.LastContractUpdateAt.Value) >= _contractUpdateInterval)
                                {
                                    shouldUpdateContract = true;
                                }

                                if (shouldUpdateContract)
                                {
                                    // Errors here are logged and swallowed, so a contract problem
                                    // never turns a successful reading into a failure.
                                    try
                                    {
                                        // 계약 정보 조회 전 사업장/부서 이름 갱신
                                        if (printer.SiteId.HasValue)
                                        {
                                            try
                                            {
                                                // 1. 해당 사업자 정보 조회
                                                var currentSession = SessionManager.Instance.GetCurrentSession();
                                                // Site names come from the member's site list, so
                                                // without a logged-in member the existing SiteName
                                                // is kept.
                                                if (currentSession != null && currentSession.MemberId > 0)
                                                {
                                                    var sites = await _apiService.GetSitesAsync(currentSession.MemberId);
                                                    // The site is matched by ID; a missing or unnamed
                                                    // site leaves the existing name.
                                                    var site = sites.FirstOrDefault(s => s.Id == printer.SiteId.Value);
                                                    if (site != null && !string.IsNullOrEmpty(site.Name))
                                                    {
                                                        if (printer.SiteName != site.Name)
                                                        {
                                                             System.Diagnostics.Debug.WriteLine($"[AutoCollection] Resolved SiteName: {printer.Name} -> {site.Name}");
                                                             printer.SiteName = site.Name;
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex) 
                                            {
                                                 System.Diagnostics.Debug.WriteLine($"[AutoCollection] Failed to resolve SiteName: {ex.Message}");
                                            }
                                        }
                                        
                                        // The department lookup needs both IDs because departments
                                        // are listed per site, and it fails independently of the
                                        // site lookup.
                                        if (printer.DepartmentId.HasValue)
                                        {
                                            if (printer.SiteId.HasValue)
                                            {
                                                try
                                                {
                                                    // 2. 해당 사업자의 부서 목록 조회
                                                    var departments = await _apiService.GetDepartmentsAsync(printer.SiteId.Value);
                                                    var dept = departments.FirstOrDefault(d => d.Id == printer.DepartmentId.Value);
                                                    if (dept != null && !string.IsNullOrEmpty(dept.Name))
                                                    {
                                                        if (printer.DepartmentName != dept.Name)
                                                        {
                                                             System.Diagnostics.Debug.WriteLine($"[AutoCollection] Resolved DeptName: {printer.Name} -> {dept.Name}");
                                                             printer.DepartmentName = dept.Name;
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    System.Diagnostics.Debug.WriteLine($"[AutoCollection] Failed to resolve DeptName: {ex.Message}");
                                                }
                                            }
                                        }

                                        // 식별 정보 전송 (InstanceId, SerialNumber)
                                        var contractInfo = await _apiService.GetPrinterContractAsync(printer.InstanceId, printer.SerialNumber, 
                                            printer.SiteId.Value);
                                        // The timestamp moves only when the server returns
                                        // contract data, so a null response is retried on the next
                                        // run instead of 24 hours later.
                                        if (contractInfo != null)
                                        {
                                            printer.ContractInfo = contractInfo;
                                            printer.LastContractUpdateAt = DateTime.UtcNow; // 갱신 성공 시 시간 업데이트
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Diagnostics.Debug.WriteLine($"[AutoCollection] 계약 정보 갱신 실패: {ex.Message}");
                                    }
                                }
                            }

                            // 서버 전송 데이터 생성 (로그인한 경우에만)
                            var session = SessionManager.Instance.GetCurrentSession();
                            // A null session makes the lifted comparison false, so readings taken
                            // while logged out are collected but never uploaded.
                            if (session?.MemberId > 0)
                            {
                                var dataDto = CreatePrinterDataDto(printer, counterData);
                                dataList.Add(dataDto);
                            }
                        }
                        else if (counterData.IsReachable == false)
                        {
                            printer.Status = "오프라인";
                            failCount++;
                        }
                        else
                        {
                            printer.Status = "수집실패";
                            failCount++;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception for one printer marks it as an error, and the loop goes on
                        // with the next printer.
                        printer.Status = "오류";
                        failCount++;
                    }
                }

                // 서버에 배치 전송
                BatchUploadResult? serverResult = null;
                bool serverSendSuccess = false;
                int totalLocalRemoved = 0;
                string serverMessage;

                // Only successful readings taken while logged in reach this list, so an empty list
                // skips the server call entirely.
                if (dataList.Count > 0)
                {
                    try
                    {
                        var uploadResults = new List<BatchUploadResult>();
                        // SplitByEndpoint groups the DTOs by target path. The v2 path goes to the
                        // v2 sender and every other path to the legacy sender, giving one result
                        // per group.
                        foreach (var batch in CounterUploadService.SplitByEndpoint(dataList))
                        {
                            uploadResults.Add(batch.RelativePath == "api/v2/printers/data/batch"
                                ? await _apiService.SendV2BatchPrinterDataAsync(batch.DataList)
                                : await _apiService.SendLegacyBatchPrinterDataAsync(batch.DataList));
                        }

                        // The merged result alone decides the success flag reported to listeners.
                        serverResult = MergeBatchUploadResults(uploadResults);
                        serverSendSuccess = serverResult.Success;

                        // 거부된 프린터 로컬 리스트에서 제거
                        if (serverResult.RejectedRecords > 0 && serverResult.RejectedPrinterIds?.Any() == true)
                        {
                            // Needs both a positive rejected count and at least one ID; a count
                            // without IDs removes nothing.
                            totalLocalRemoved = HandleRejectedPrinters(printerList, serverResult.RejectedPrinterIds, serverResult.RejectionReasons);
                        }

                        // Runs after every upload that returns, even with no rejections. Every
                        // printer with a ServerId not among the rejected IDs has its rejection
                        // tracking cleared, whether or not it was uploaded in this run.
                        ResetRejectionCounters(printerList, serverResult.RejectedPrinterIds);

                        serverMessage = $"수집 완료: 성공 {successCount}대, 실패 {failCount}대 | 서버: 신규 {serverResult.NewRecords}개, 업데이트 {serverResult.UpdatedRecords}개";
                        if (serverResult.RejectedRecords > 0)
                        {
                            serverMessage += $", 거부 {serverResult.RejectedRecords}개";
                            if (totalLocalRemoved > 0)
                            {
                                serverMessage += $" (로컬 제거: {totalLocalRemoved}대)";
                            }
                        }
                    }
                    catch (Exception serverEx)
                    {
                        // A thrown upload leaves serverResult null and serverSendSuccess false;
                        // the collection counts are still reported.
                        serverMessage = $"수집 완료: 성공 {successCount}대, 실패 {failCount}대 | 서버 오류: {serverEx.Message}";
                    }
                }
                else
                {
                    serverMessage = $"수집 완료: 성공 {successCount}대, 실패 {failCount}대 (전송할 데이터 없음)";
                }

                // The total is the working list's count after removals: 10 printers with 2 removed
                // report a total of 8, while success plus fail still add up to 10.
                CollectionCompleted?.Invoke(this, new CollectionCompletedEventArgs(
                    successCount, failCount, printerList.Count, serverSendSuccess, 
                    serverMessage, serverResult));
            }
            finally
            {
                // Runs even if an exception escapes, so a failed run never blocks later ones. The
                // next time is counted from the end of the run, not from the timer's schedule.
                IsCollecting = false;
                if (IsAutoCollecting)
                {
                    _nextCollectionTime = DateTime.Now.AddMinutes(_intervalMinutes);
                }
            }
        }


        /// <summary>
        /// Refreshes OID data and reads one printer without the IsCollecting guard, status changes,
        /// contract refresh or upload. New OID data is written to the stored copy, and the returned
        /// reading is not assigned to the printer.
        /// </summary>
        public async Task<PrinterCounterData> CollectSinglePrinterAsync(Printer printer)
        {
            if (await TryUpdateOidMappingsAsync(printer))
            {
                await PersistSinglePrinterOidStateAsync(printer);
            }

            return await _counterCollectionService.CollectCountersAsync(printer);
        }

        #endregion

        #region Timer Logic

        /// <summary>
        /// Skips the tick while a run is active. Exceptions from handlers are swallowed so they
        /// never reach the dispatcher. The timer is restarted if it was stopped while
        /// auto-collection is still on. _nextCollectionTime is not moved here; that happens when a
        /// run finishes.
        /// </summary>
        private async void OnCollectionTimerTick(object? sender, EventArgs e)
        {
            if (_isCollecting) return;

            try
            {
                CollectionTimerTicked?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
            finally
            {
                // 타이머가 정지 상태이고 서비스가 실행 중이면 다시 시작
                if (IsAutoCollecting && !_collectionTimer.IsEnabled)
                {
                    _collectionTimer.Start();
                }
            }
        }

        /// <summary>
        /// Serves only as a refresh signal; the arguments carry the state and interval, not the
        /// remaining time.
        /// </summary>
        private void OnUiTimerTick(object? sender, EventArgs e)
        {
            if (IsAutoCollecting)
            {
                StateChanged?.Invoke(this, new AutoCollectionStateChangedEventArgs(_isAutoCollecting, _intervalMinutes));
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Reads the member ID from the session again; CollectNowAsync calls this only after
        /// checking that the ID is positive.
        /// </summary>
        private PrinterDataDto CreatePrinterDataDto(Printer printer, PrinterCounterData counterData)
        {
            return CounterUploadService.CreateUploadData<PrinterDataDto>(
                SessionManager.Instance.GetCurrentSession()?.MemberId,
                printer.ServerId,
                printer.IsServerIdentityVerified,
                printer.InstanceId,
                printer.SiteId,
                printer.SerialNumber,
                printer.ComputerName,
                printer.Name,
                printer.IpAddress,
                counterData);
        }

        /// <summary>
        /// Leaves the merging to CounterUploadService and converts the merged value back to this
        /// service's result type.
        /// </summary>
        private static BatchUploadResult MergeBatchUploadResults(List<BatchUploadResult> results)
        {
            return ToBatchUploadResult(CounterUploadService.MergeBatchResults(results));
        }

        /// <summary>
        /// Returns the same instance when it already is a BatchUploadResult; otherwise it copies
        /// each field, list references included, into a new one.
        /// </summary>
        private static BatchUploadResult ToBatchUploadResult(CounterUploadBatchResult result)
        {
            if (result is BatchUploadResult batchResult)
            {
                return batchResult;
            }

            return new BatchUploadResult
            {
                Success = result.Success,
                Message = result.Message,
                TotalProcessed = result.TotalProcessed,
                NewRecords = result.NewRecords,
                UpdatedRecords = result.UpdatedRecords,
                RejectedRecords = result.RejectedRecords,
                FailedRecords = result.FailedRecords,
                RejectionReasons = result.RejectionReasons,
                RejectedPrinterIds = result.RejectedPrinterIds
            };
        }

        /// <summary>
        /// Returns false when the manufacturer or model is missing, when the lookup throws, or when
        /// the response has no mappings, and the caller then skips saving. True means OidMappings,
        /// CounterFormula and LastOidUpdateAt (UTC) were replaced.
        /// </summary>
        private async Task<bool> TryUpdateOidMappingsAsync(Printer printer)
        {
            if (string.IsNullOrEmpty(printer.Manufacturer) || string.IsNullOrEmpty(printer.Model))
            {
                return false;
            }

            try
            {
                var response = await OidLookupHelper.LookupWithFallbackAsync(
                    _apiService,
                    printer.Manufacturer,
                    printer.Model,
                    "OID 갱신");

                if (OidLookupHelper.HasMappings(response))
                {
                    var normalizedResponse = response!;
                    // A null mapping list becomes empty before conversion.
                    printer.OidMappings = OidLookupHelper.ToLocalMappings(normalizedResponse.OidMappings ?? Enumerable.Empty<OidMappingDto>());

                    // Without toner data in the response the printer keeps its previous
                    // TonerCalculation, whereas CounterFormula below is overwritten even with
                    // null.
                    if (normalizedResponse.TonerCalculation != null)
                    {
                        // The calculation method falls back to Direct when the server sends none.
                        printer.TonerCalculation = new TonerCalculationInfo
                        {
                            CalculationMethod = normalizedResponse.TonerCalculation.CalculationMethod ?? "Direct",
                            BlackTonerLevelOid = normalizedResponse.TonerCalculation.BlackTonerLevelOid,
                            BlackTonerMaxOid = normalizedResponse.TonerCalculation.BlackTonerMaxOid,
                            CyanTonerLevelOid = normalizedResponse.TonerCalculation.CyanTonerLevelOid,
                            CyanTonerMaxOid = normalizedResponse.TonerCalculation.CyanTonerMaxOid,
                            MagentaTonerLevelOid = normalizedResponse.TonerCalculation.MagentaTonerLevelOid,
                            MagentaTonerMaxOid = normalizedResponse.TonerCalculation.MagentaTonerMaxOid,
                            YellowTonerLevelOid = normalizedResponse.TonerCalculation.YellowTonerLevelOid,
                            YellowTonerMaxOid = normalizedResponse.TonerCalculation.YellowTonerMaxOid,
                            Notes = normalizedResponse.TonerCalculation.Notes
                        };
                    }

                    printer.CounterFormula = normalizedResponse.CounterFormula;
                    printer.LastOidUpdateAt = DateTime.UtcNow;
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the stored record in three tiers: the same ServerId; else the same non-blank
        /// InstanceId, ignoring case; else the same IP address and serial number, ignoring case,
        /// with null serials treated as empty. A stored printer without a ServerId but with a
        /// matching InstanceId is found by the second tier. If there are no stored printers or no
        /// match, nothing is written; otherwise only the four OID fields are copied and the whole
        /// stored list is saved.
        /// </summary>
        private async Task PersistSinglePrinterOidStateAsync(Printer printer)
        {
            var storedPrinters = await _localStorageService.LoadPrintersAsync();
            if (storedPrinters == null || storedPrinters.Count == 0)
            {
                return;
            }

            var target = storedPrinters.FirstOrDefault(p =>
                           p.ServerId.HasValue &&
                           printer.ServerId.HasValue &&
                           p.ServerId.Value == printer.ServerId.Value) ??
                       storedPrinters.FirstOrDefault(p =>
                           !string.IsNullOrWhiteSpace(p.InstanceId) &&
                           string.Equals(p.InstanceId, printer.InstanceId, StringComparison.OrdinalIgnoreCase)) ??
                       storedPrinters.FirstOrDefault(p =>
                           string.Equals(p.IpAddress, printer.IpAddress, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(p.SerialNumber ?? string.Empty, printer.SerialNumber ?? string.Empty, StringComparison.OrdinalIgnoreCase));

            if (target == null)
            {
                return;
            }

            target.OidMappings = printer.OidMappings;
            target.TonerCalculation = printer.TonerCalculation;
            target.CounterFormula = printer.CounterFormula;
            target.LastOidUpdateAt = printer.LastOidUpdateAt;

            await _localStorageService.SavePrintersAsync(storedPrinters);
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the timers and detaches the handlers only on the first explicit dispose; later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Stop();
                    _collectionTimer.Tick -= OnCollectionTimerTick;
                    _uiTimer.Tick -= OnUiTimerTick;
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Returns how many printers left the working list, and skips IDs that match no ServerId.
        /// Permanent reasons remove a printer at once; any other reason starts a grace clock on the
        /// first rejection.
        /// </summary>
        private int HandleRejectedPrinters(List<Printer> printers, List<int> rejectedIds, List<string>? reasons)
        {
            int removedCount = 0;
            foreach (var rejectedId in rejectedIds)
            {
                var printer = printers.FirstOrDefault(p => p.ServerId == rejectedId);
                if (printer == null) continue;

                // 거부 사유 파악 (이름 매칭 시도)
                var reason = reasons?.FirstOrDefault(r => (!string.IsNullOrEmpty(printer.Name) && r.Contains(printer.Name))
                    || System.Text.RegularExpressions.Regex.IsMatch(r, $@"\b{rejectedId}\b")) ?? "알 수 없음";

                // 영구 제외 사유는 즉시 삭제
                if (IsPermanentRejection(reason))
                {
                    printers.Remove(printer);
                    removedCount++;
                }
                else
                {
                    // 유예 기간: 최초 거부 시 날짜 기록
                    if (!printer.FirstRejectionDate.HasValue)
                    {
                        printer.FirstRejectionDate = DateTime.Now;
                    }

                    // Days truncates: a first rejection 6 days 23 hours ago gives 6 and the
                    // printer stays, while 7 full days removes it.
                    var daysSinceFirstRejection = (DateTime.Now - printer.FirstRejectionDate.Value).Days;
                    if (daysSinceFirstRejection >= REJECTION_GRACE_PERIOD_DAYS)
                    {
                        printers.Remove(printer);
                        removedCount++;
                    }
                    
                    // Recorded on every rejection, after the removal check.
                    printer.LastRejectionDate = DateTime.Now;
                    printer.LastRejectionReason = reason;
                }
            }
            return removedCount;
        }

        /// <summary>
        /// A case-insensitive substring test, so a reason reading "printerinactive: x" counts as
        /// permanent; an empty reason never does.
        /// </summary>
        private bool IsPermanentRejection(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return false;
            // 일시적인 상태(Deactivated)는 제외하고 명백한 삭제/무효화 사유만 포함
            var keywords = new[] { "Deleted", "PrinterInactive", "MemberInactive" };
            return keywords.Any(k => reason.AsSpan().Contains(k.AsSpan(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Clears the count, both rejection dates and the reason together, and only for printers
        /// that have a count or a first rejection date.
        /// </summary>
        private void ResetRejectionCounters(List<Printer> printers, List<int>? rejectedIds)
        {
            var successfulPrinters = printers.Where(p => p.ServerId.HasValue && 
                                                       (rejectedIds == null || !rejectedIds.Contains(p.ServerId.Value)));

            foreach (var p in successfulPrinters)
            {
                if (p.ConsecutiveRejectionCount > 0 || p.FirstRejectionDate.HasValue)
                {
                    p.ConsecutiveRejectionCount = 0;
                    p.FirstRejectionDate = null;
                    p.LastRejectionDate = null;
                    p.LastRejectionReason = null;
                }
            }
        }
    }
}
