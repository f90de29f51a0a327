/*
 * Runs the main window of the printer tool. It holds the observable printer list that the grid
 * binds to, turns commands into calls on the API, local storage, session, counter-collection and
 * auto-collection services, and copies their state into bindable properties. The constructor
 * subscribes to session and auto-collection events and schedules an automatic start.
 * InitializeAsync then restores the session, loads printers and settings from local JSON, and
 * starts background refreshes of server IDs, contracts and OID mappings. Login and collection
 * properties have no backing field and read the services directly, so every state change must
 * raise its own change notifications. Almost every change to the printer list ends with the whole
 * list saved back to local storage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BRIRETO.Infrastructure;
using BRIRETO.Models;
using BRIRETO.Services;
using BRIRETO.Services.Abstractions;
using BRIRETO.Views;
using OjX.Core.Models;
using OjX.Core.Services;
using Printer = BRIRETO.Models.Printer;
using ICounterCollectionService = BRIRETO.Services.ICounterCollectionService;
using CounterCollectionService = BRIRETO.Services.CounterCollectionService;

namespace BRIRETO.ViewModels
{
    /// <summary>
    /// 메인 윈도우 ViewModel
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        // 서비스
        private readonly IApiService _apiService;
        private readonly ILocalStorageService _localStorageService;
        private readonly ICounterCollectionService _counterCollectionService;
        private readonly ISessionService _sessionService;
        /// <summary>
        /// Owns the timer and the collecting flags. IsCollecting, IsAutoCollecting and
        /// CollectionIntervalMinutes all read through to this service instead of keeping their own
        /// copies.
        /// </summary>
        private readonly IAutoCollectionService _autoCollectionService;
        /// <summary>
        /// Held as the concrete type. In this class it is used only by UpdateContractInfoAsync to
        /// refresh the shared OID mapping cache.
        /// </summary>
        private readonly OidSyncService _oidSyncService;
        
        // Dispatcher for UI thread
        private readonly Dispatcher _dispatcher;
        
        // UI 바인딩 속성
        public IApiService ApiService => _apiService;
        public string WindowTitle 
        { 
            get => _windowTitle; 
            set => SetProperty(ref _windowTitle, value);
        }

        public MainWindowViewModel(
            IApiService apiService,
            ILocalStorageService localStorageService,
            ICounterCollectionService counterCollectionService,
            ISessionService sessionService,
            IAutoCollectionService autoCollectionService,
            OidSyncService oidSyncService)
        {
            // 버전 정보를 제목에 포함
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var versionString = version != null 
                ? $"{version.Major}.{version.Minor}.{version.Build}" 
                : "1.4.4";
            WindowTitle = $"BRIRETO v{versionString} - 프린터 관리 프로그램";

            // Each service is required. A null argument fails construction with
            // ArgumentNullException before any event subscription is made.
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _localStorageService = localStorageService ?? throw new ArgumentNullException(nameof(localStorageService));
            _counterCollectionService = counterCollectionService ?? throw new ArgumentNullException(nameof(counterCollectionService));
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
            _autoCollectionService = autoCollectionService ?? throw new ArgumentNullException(nameof(autoCollectionService));
            _oidSyncService = oidSyncService ?? throw new ArgumentNullException(nameof(oidSyncService));

            // Captured in the constructor, so the view model must be created on the UI thread.
            // Service events that may arrive on other threads are marshalled through this
            // dispatcher before they touch bound properties or the ObservableCollection.
            _dispatcher = Dispatcher.CurrentDispatcher;

            // 프린터 목록 초기화
            Printers = new ObservableCollection<Printer>();

            // 자동 수집 표시등 초기값 (회색)
            _autoCollectIndicatorColor = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            // These start with the same grey values that UpdateAutoCollectUI uses for the stopped
            // state, so the indicator looks stopped until the first update.
            _autoCollectStatusForeground = new SolidColorBrush(Color.FromRgb(107, 114, 128));

            // 세션 변경 이벤트 구독
            _sessionService.SessionChanged += OnSessionChanged;

            // 자동 수집 서비스 이벤트 구독
            _autoCollectionService.StateChanged += OnAutoCollectionStateChanged;
            _autoCollectionService.CollectionProgress += OnCollectionProgress;
            _autoCollectionService.CollectionCompleted += OnCollectionCompleted;
            // Each tick of the service's timer runs a full forced collection through
            // CollectAllPrintersAsync in this view model, not inside the service.
            _autoCollectionService.CollectionTimerTicked += OnCollectionTimerTicked;

            // 명령 초기화
            InitializeCommands();

            // 앱 시작 시 자동 수집 시작 (비동기로 실행)
            _ = AutoStartCollectionAsync();
        }

        /// <summary>
        /// This is async void because it is an event handler, so the raiser cannot observe failures
        /// from the collection. When a collection is already running, CollectAllPrintersAsync
        /// returns at once, so overlapping ticks are simply dropped.
        /// </summary>
        private async void OnCollectionTimerTicked(object? sender, EventArgs e)
        {
            await CollectAllPrintersAsync();
        }

        /// <summary>
        /// The lambda is async but is passed as an Action. Invoke therefore returns as soon as the
        /// lambda reaches its first await, and the contract update finishes later on the UI thread.
        /// Logging out only changes UI state; auto-collection is never stopped here.
        /// </summary>
        private void OnSessionChanged(object? sender, SessionChangedEventArgs e)
        {
            _dispatcher.Invoke(async () =>
            {
                if (e.IsLoggedIn)
                {
                    ApplyLoggedInUiState(e.MemberName, $"로그인 상태: {e.MemberName}");
                    await UpdateContractInfoAsync();
                }
                else
                {
                    ApplyLoggedOutUiState("로그아웃 상태 (자동 수집 유지)", "❌ 로그아웃됨");
                }
            });
        }

        /// <summary>
        /// The assignment only raises notifications and repaints the button and indicator, because
        /// the setter ignores its value and the getter reads the service.
        /// </summary>
        private void OnAutoCollectionStateChanged(object? sender, AutoCollectionStateChangedEventArgs e)
        {
            _dispatcher.Invoke(() =>
            {
                IsAutoCollecting = e.IsAutoCollecting;

                if (e.IsAutoCollecting)
                {
                    // 다음 수집 시간 표시
                    var timeUntilNext = _autoCollectionService.NextCollectionTime - DateTime.Now;
                    // The countdown is written only while the next collection time is still in the
                    // future. It uses truncated TotalMinutes plus the Seconds component, so 330
                    // seconds left shows 5분 30초. When the time has passed, the previous text
                    // stays.
                    if (timeUntilNext.TotalSeconds > 0)
                    {
                        AutoCollectStatusText = $"자동수집 - {(int)timeUntilNext.TotalMinutes}분 {timeUntilNext.Seconds}초 후";
                    }
                }
            });
        }

        private void OnCollectionProgress(object? sender, CollectionProgressEventArgs e)
        {
            _dispatcher.Invoke(() =>
            {
                StatusText = $"카운터 수집 중... ({e.Current}/{e.Total}) - {e.PrinterName}";
                CollectionStatus = $"{e.Current}/{e.Total} - {e.PrinterName}";
                // This is an integer percentage and is truncated: 3 of 8 gives 300 / 8 = 37. A
                // zero total gives 0 instead of dividing by zero.
                CollectionProgress = e.Total > 0 ? (e.Current * 100 / e.Total) : 0;
                IsCollectionInProgress = true;
            });
        }

        /// <summary>
        /// Clears the busy state, marks printers the server rejected, saves the list, shows the
        /// server's rejection reasons, and may start a contract refresh in the background. Invoke
        /// returns at the first await, so the save completes after the handler has returned to the
        /// service.
        /// </summary>
        private void OnCollectionCompleted(object? sender, CollectionCompletedEventArgs e)
        {
            _dispatcher.Invoke(async () =>
            {
                StatusText = e.Message;
                // The value written here is discarded. The setter only notifies and re-queries
                // command states, and the getter then reads the service's own flag.
                IsCollecting = false;
                
                // 수집 완료 상태 업데이트
                CollectionStatus = e.SuccessCount > 0 ? "수집 완료" : "수집 실패";
                // Progress is forced to 100 even when every printer failed. Only CollectionStatus
                // and StatusText show the failure.
                CollectionProgress = 100;
                IsCollectionInProgress = false;

                // RejectedPrinterIds 처리 — 해당 프린터 컬렉션 상태 '비활성화'로 갱신
                if (e.ServerResult?.RejectedPrinterIds != null && e.ServerResult.RejectedPrinterIds.Any())
                {
                    // Each rejected ID is matched against the local ServerId. IDs with no matching
                    // local printer are skipped silently.
                    foreach (var rejectedId in e.ServerResult.RejectedPrinterIds)
                    {
                        var printer = Printers.FirstOrDefault(p => p.ServerId == rejectedId);
                        // This status change exists only in memory until the save that follows
                        // writes the whole list.
                        if (printer != null) printer.Status = "비활성화";
                    }
                }

                // JSON 파일에 저장
                await _localStorageService.SavePrintersAsync(Printers);

                // 서버 거부 사유 안내 (사유가 없으면 바로 반환)
                if (e.ServerResult != null) ShowRejectionReasonsDialog(e.ServerResult);

                // 계약 만료 임박 시 계약 정보 갱신
                _ = CheckAndRefreshContractInfoAsync();
            });
        }

        /// <summary>
        /// A single instance is created in the constructor and the getter-only property never
        /// replaces it, so bindings and command predicates always see the same list. Because it is
        /// bound to WPF, it must only be changed on the UI thread.
        /// </summary>
        public ObservableCollection<Printer> Printers { get; }
        public Printer? SelectedPrinter 
        { 
            get => _selectedPrinter; 
            set => SetProperty(ref _selectedPrinter, value);
        }

        /// <summary>
        /// There is no backing field: the value comes live from the session service. Whoever
        /// changes the session must raise change notifications for this property and for every
        /// Visibility derived from it; ApplyLoggedInUiState and ApplyLoggedOutUiState do that.
        /// </summary>
        public bool IsLoggedIn
        {
            get => _sessionService.IsLoggedIn;
            private set
            {
                OnPropertyChanged(nameof(IsLoggedIn));
                OnPropertyChanged(nameof(IsNotLoggedIn));
                OnPropertyChanged(nameof(LoginButtonVisibility));
                OnPropertyChanged(nameof(LogoutButtonVisibility));
                OnPropertyChanged(nameof(PrinterManagementVisibility));
                OnPropertyChanged(nameof(AutoCollectIntervalVisibility));
            }
        }
        
        public bool IsNotLoggedIn => !IsLoggedIn;
        
        public string? CurrentMemberName
        {
            // Read live from the session, like IsLoggedIn. The badge text in LoginStatusText is
            // maintained separately by the login and logout paths.
            get => _sessionService.CurrentMemberName;
            private set
            {
                OnPropertyChanged(nameof(CurrentMemberName));
                LoginStatusText = !string.IsNullOrEmpty(_sessionService.CurrentMemberName) ? $"👤 {_sessionService.CurrentMemberName}" : "";
            }
        }
        
        public int? CurrentMemberId
        {
            get => _sessionService.CurrentMemberId;
            private set
            {
                OnPropertyChanged(nameof(CurrentMemberId));
            }
        }
        
        /// <summary>
        /// The value passed to the setter is discarded. Assigning to it only notifies the UI and
        /// asks WPF to re-run CanExecute, so CollectNow and CollectSinglePrinter follow the
        /// service's flag.
        /// </summary>
        public bool IsCollecting
        {
            get => _autoCollectionService.IsCollecting;
            private set
            {
                OnPropertyChanged(nameof(IsCollecting));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsAutoCollecting
        {
            // As with IsCollecting, the getter reads the service. The setter's job is to raise the
            // notification and repaint the toggle button, indicator and status brushes.
            get => _autoCollectionService.IsAutoCollecting;
            private set
            {
                OnPropertyChanged(nameof(IsAutoCollecting));
                UpdateAutoCollectUI();
            }
        }

        public int CollectionIntervalMinutes
        {
            get => _autoCollectionService.IntervalMinutes;
            set
            {
                // Zero, negative and unchanged values are dropped without saving. A new value is
                // stored in the service first and then persisted in the background. Save failures
                // are swallowed in SaveSettingsAsync, so a failed write is not reported.
                if (value > 0 && _autoCollectionService.IntervalMinutes != value)
                {
                    _autoCollectionService.IntervalMinutes = value;
                    OnPropertyChanged(nameof(CollectionIntervalMinutes));
                    
                    // 타이머가 이미 실행 중이면 즉시 적용
                    if (IsAutoCollecting) 
                    {
                        // The status message appears only while auto-collection is running. When
                        // it is stopped, the new interval is stored silently.
                        StatusText = $"자동 수집 간격이 {value}분으로 변경되었습니다.";
                    }
                    
                    // 설정을 JSON에 저장
                    _ = SaveSettingsAsync();
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        private string _statusText = "준비 완료";

        public string AutoCollectStatusText
        {
            get => _autoCollectStatusText;
            set => SetProperty(ref _autoCollectStatusText, value);
        }

        private string _autoCollectStatusText = "중지됨";

        /// <summary>자동 수집 표시등 LED 색상 (초록=활성, 회색=비활성)</summary>
        public Brush AutoCollectIndicatorColor
        {
            get => _autoCollectIndicatorColor;
            set => SetProperty(ref _autoCollectIndicatorColor, value);
        }

        private Brush _autoCollectIndicatorColor;

        /// <summary>
        /// Computed from the list. Its change notification is raised only by UpdatePrinterCount, so
        /// any code that adds or removes printers must call that method for the empty-state panel
        /// to update.
        /// </summary>
        public bool ShowEmptyState => Printers.Count == 0;

        public string CollectionStatus
        {
            get => _collectionStatus;
            set => SetProperty(ref _collectionStatus, value);
        }

        /// <summary>자동 수집 텍스트 색상 (활성=초록, 비활성=회색)</summary>
        public Brush AutoCollectStatusForeground
        {
            get => _autoCollectStatusForeground;
            set => SetProperty(ref _autoCollectStatusForeground, value);
        }

        private Brush _autoCollectStatusForeground;

        public string ToggleAutoCollectButtonText
        {
            get => _toggleAutoCollectButtonText;
            set => SetProperty(ref _toggleAutoCollectButtonText, value);
        }

        private string _toggleAutoCollectButtonText = "▶ 자동 수집 시작";
        
        public string LoginStatusText
        {
            get => _loginStatusText;
            set => SetProperty(ref _loginStatusText, value);
        }
        
        /// <summary>
        /// A stored snapshot of Printers.Count, refreshed only by UpdatePrinterCount; it does not
        /// follow the collection automatically.
        /// </summary>
        public int PrinterCount 
        { 
            get => _printerCount; 
            private set => SetProperty(ref _printerCount, value);
        }

        private string _loginStatusText = "";

        private int _printerCount;

        private string _collectionStatus = "";

        /// <summary>
        /// Holds a percentage from 0 to 100, set by the progress and completion handlers.
        /// </summary>
        public int CollectionProgress
        {
            get => _collectionProgress;
            set => SetProperty(ref _collectionProgress, value);
        }

        private int _collectionProgress;

        public bool IsCollectionInProgress
        {
            get => _isCollectionInProgress;
            set => SetProperty(ref _isCollectionInProgress, value);
        }

        private bool _isCollectionInProgress;

        /// <summary>
        /// Shows the site of the first printer in the list; UpdateCurrentSiteName sets it.
        /// </summary>
        public string CurrentSiteName
        {
            get => _currentSiteName;
            private set => SetProperty(ref _currentSiteName, value);
        }

        private string _currentSiteName = "";

        // Visibility 속성 추가
        public Visibility LoginButtonVisibility => IsLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// All these Visibility values are recomputed from IsLoggedIn on every read. The screen
        /// only sees a change when their names are notified, which the apply-state methods do
        /// together.
        /// </summary>
        public Visibility LogoutButtonVisibility => IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        public Visibility PrinterManagementVisibility => IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoCollectIntervalVisibility => IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Derived from ShowEmptyState, so it is notified together with it in UpdatePrinterCount.
        /// </summary>
        public Visibility EmptyStateVisibility => ShowEmptyState ? Visibility.Visible : Visibility.Collapsed;
        public Visibility LoginStatusVisibility => IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;

        // 명령
        public ICommand CollectNowCommand { get; private set; } = null!;
        /// <summary>
        /// The null-forgiving initializers satisfy nullable analysis. InitializeCommands assigns
        /// every command from the constructor, before any binding can read them.
        /// </summary>
        public ICommand ToggleAutoCollectCommand { get; private set; } = null!;
        public ICommand LoginCommand { get; private set; } = null!;
        public ICommand LogoutCommand { get; private set; } = null!;
        public ICommand AddPrinterCommand { get; private set; } = null!;
        public ICommand RemovePrinterCommand { get; private set; } = null!;
        public ICommand ToggleStartupCommand { get; private set; } = null!;
        public ICommand DiagnosePrinterCommand { get; private set; } = null!;
        public ICommand CollectSinglePrinterCommand { get; private set; } = null!;
        public ICommand MoveLocationCommand { get; private set; } = null!;

        private void InitializeCommands()
        {
            // Manual collection needs an idle service and at least one printer, so the button is
            // disabled for an empty list.
            CollectNowCommand = new AsyncRelayCommand(CollectAllPrintersAsync, () => !IsCollecting && Printers.Count > 0);
            ToggleAutoCollectCommand = new RelayCommand(ToggleAutoCollect);
            LoginCommand = new AsyncRelayCommand(ShowLoginWindowAsync);
            LogoutCommand = new RelayCommand(Logout);
            AddPrinterCommand = new AsyncRelayCommand(ShowAddPrinterWindowAsync, () => IsLoggedIn);
            // Removal works on the check boxes (IsSelected), not on the grid's SelectedPrinter.
            // The predicate scans the whole list each time WPF re-queries.
            RemovePrinterCommand = new AsyncRelayCommand(RemoveSelectedPrintersAsync, () => IsLoggedIn && Printers.Any(p => p.IsSelected));
            ToggleStartupCommand = new RelayCommand(ToggleStartup);
            DiagnosePrinterCommand = new RelayCommand<Printer>(DiagnosePrinter, p => p != null);
            // Blocked while the service reports a collection, which matches the guard inside
            // CollectSinglePrinterAsync.
            CollectSinglePrinterCommand = new AsyncRelayCommand<Printer>(CollectSinglePrinterAsync, p => p != null && !IsCollecting);
            // Moving uses the highlighted row (SelectedPrinter), unlike removal, which uses the
            // check boxes.
            MoveLocationCommand = new AsyncRelayCommand(MoveSelectedPrinterLocationAsync, () => IsLoggedIn && SelectedPrinter != null);
        }

        /// <summary>
        /// 앱 시작 시 초기화
        /// </summary>
        public async Task InitializeAsync()
        {
            // The session is restored first, so the logged-in UI and the later contract update see
            // the stored member.
            _sessionService.RestoreSession();
            if (_sessionService.IsLoggedIn)
            {
                ApplyLoggedInUiState(_sessionService.CurrentMemberName, $"로그인 상태: {_sessionService.CurrentMemberName}");
            }

            // Printers and then settings are loaded and awaited in order. The server-ID and
            // contract refreshes that follow are fire-and-forget and run alongside the auto-start.
            await LoadPrintersFromLocalAsync();
            await LoadAppSettingsAsync();
            _ = UpdateMissingServerIdsAsync();
            _ = UpdateContractInfoAsync();
            // The constructor already scheduled one auto-start. Whichever call runs while printers
            // are present and auto-collection is off does the start; the other finds
            // IsAutoCollecting set and does nothing.
            await AutoStartCollectionAsync();
        }

        /// <summary>
        /// 모든 프린터 카운터 수집
        /// </summary>
        public async Task CollectAllPrintersAsync()
        {
            // An empty list only sets a message and never reaches the service.
            if (Printers.Count == 0)
            {
                StatusText = "등록된 프린터가 없습니다.";
                return;
            }

            // A collection already in progress makes this call a silent no-op. This is also how
            // overlapping timer ticks are dropped.
            if (_autoCollectionService.IsCollecting)
                return;

            // Raised before the call so that bindings re-read the service's flag and command
            // buttons can disable.
            OnPropertyChanged(nameof(IsCollecting));
            StatusText = "카운터 수집 시작...";
            
            // Results come back through the CollectionProgress and CollectionCompleted events, not
            // as a return value. The completed handler is where the list is saved.
            await _autoCollectionService.CollectNowAsync(Printers, true); // 전체 강제 수집
        }

        /// <summary>
        /// 단일 프린터 카운터 수집
        /// </summary>
        private async Task CollectSinglePrinterAsync(Printer? printer)
        {
            // Also refuses while a full collection runs, because this path uses the same
            // auto-collection service.
            if (printer == null || _autoCollectionService.IsCollecting) return;

            OnPropertyChanged(nameof(IsCollecting));

            try
            {
                // The status is set and the row replaced in place before the await, so the grid
                // shows the in-progress state during the network call.
                printer.Status = "수집 중...";
                RefreshPrinterInList(printer);

                StatusText = $"카운터 수집 중: {printer.Name}...";

                // 카운터 수집
                var counterData = await _autoCollectionService.CollectSinglePrinterAsync(printer);

                // 수집 결과 반영
                printer.CounterData = counterData;
                // The timestamp is taken from the result for both success and failure, so a failed
                // attempt also updates LastCollectedAt.
                printer.LastCollectedAt = counterData.CollectedAt;

                // Success sets the printer Online, and failure sets it Offline. Either way the row
                // is refreshed and the list saved below.
                if (counterData.IsSuccess)
                {
                    printer.Status = "Online";
                    StatusText = $"수집 완료: {printer.Name}";

                    // 계약 정보가 없으면 한 번 조회 (siteId 필요)
                    if (printer.ContractInfo == null && printer.SiteId.HasValue &&
                        (!string.IsNullOrEmpty(printer.InstanceId) || !string.IsNullOrEmpty(printer.SerialNumber)))
                    {
                        // The contract is fetched only when none is cached, a site is known, and
                        // either an InstanceId or a serial number exists. Any failure is
                        // swallowed, so the counter result is still shown and saved.
                        try
                        {
                            var contractInfo = await _apiService.GetPrinterContractAsync(printer.InstanceId, printer.SerialNumber, printer.SiteId);
                            if (contractInfo != null)
                            {
                                printer.ContractInfo = contractInfo;
                                // Saved at once so the contract is kept on disk. The whole list is
                                // saved again after the message.
                                await _localStorageService.SavePrintersAsync(Printers);
                            }
                        }
                        catch (Exception)
                        {
                            // 계약 정보 조회 실패해도 무시
                        }
                    }

                    // N0 formats the counts with group separators, so 12345 appears as 12,345
                    // under an en-US culture.
                    MessageBoxService.Show(
                        $"카운터 수집 완료!\n\n" +
                        $"총 인쇄: {counterData.TotalPrintCount:N0}매\n" +
                        $"흑백: {counterData.BlackPrintCount:N0}매\n" +
                        $"컬러: {counterData.ColorPrintCount:N0}매",
                        "수집 완료",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    printer.Status = "Offline";
                    StatusText = $"수집 실패: {counterData.ErrorMessage}";

                    MessageBoxService.Show(
                        $"카운터 수집 실패\n\n오류: {counterData.ErrorMessage}",
                        "수집 실패",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // 목록 갱신
                RefreshPrinterInList(printer);
                
                // JSON 파일에 저장
                await _localStorageService.SavePrintersAsync(Printers);
            }
            catch (Exception ex)
            {
                // Failures from the service, the contract lookup or the save all end here, and the
                // printer leaves its in-progress status.
                printer.Status = "Offline";
                MessageBoxService.Show(
                    $"오류 발생:\n{ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusText = $"오류: {ex.Message}";
            }
            finally
            {
                // Runs for every outcome, so buttons bound to IsCollecting re-read the service's
                // flag once this call is finished.
                OnPropertyChanged(nameof(IsCollecting));
            }
        }

        /// <summary>
        /// 자동 수집 토글
        /// </summary>
        private void ToggleAutoCollect()
        {
            // Reads the service's flag rather than the bindable property, so the toggle follows
            // the service's real state.
            if (_autoCollectionService.IsAutoCollecting)
            {
                _autoCollectionService.Stop();
                StatusText = "자동 수집 중지됨";
            }
            else
            {
                _autoCollectionService.Start();
                StatusText = $"자동 수집 시작됨 (간격: {_autoCollectionService.IntervalMinutes}분)";
                // Starting also runs an immediate full collection in the background instead of
                // waiting for the first timer tick.
                _ = CollectAllPrintersAsync();
            }
            
            OnPropertyChanged(nameof(IsAutoCollecting));
            UpdateAutoCollectUI();
        }

        /// <summary>
        /// Builds new brushes on every call. In the running case AutoCollectStatusText is left
        /// unchanged, because the countdown in OnAutoCollectionStateChanged writes it; only the
        /// stopped case resets it.
        /// </summary>
        private void UpdateAutoCollectUI()
        {
            if (_autoCollectionService.IsAutoCollecting)
            {
                ToggleAutoCollectButtonText = "⏸ 자동 수집 중지";
                AutoCollectIndicatorColor = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // Green
                AutoCollectStatusForeground = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // Green
            }
            else
            {
                ToggleAutoCollectButtonText = "▶ 자동 수집 시작";
                AutoCollectIndicatorColor = new SolidColorBrush(Color.FromRgb(156, 163, 175)); // Gray
                AutoCollectStatusForeground = new SolidColorBrush(Color.FromRgb(107, 114, 128)); // Gray
                AutoCollectStatusText = "중지됨";
            }
        }

        /// <summary>
        /// Waits a fixed two seconds, then on the UI thread starts the timer and one immediate full
        /// collection, but only when printers exist and auto-collection is off. With an empty list
        /// nothing starts and there is no retry here.
        /// </summary>
        private async Task AutoStartCollectionAsync()
        {
            // UI가 완전히 로드될 때까지 대기
            await Task.Delay(2000);

            // UI 스레드에서 실행
            await _dispatcher.InvokeAsync(() =>
            {
                // Checked inside the dispatcher call, so the list read here is the one the UI
                // thread has built by this time.
                if (Printers.Count > 0 && !_autoCollectionService.IsAutoCollecting)
                {
                    _autoCollectionService.Start();
                    OnPropertyChanged(nameof(IsAutoCollecting));
                    UpdateAutoCollectUI();
                    _ = CollectAllPrintersAsync();
                }
            });
        }

        /// <summary>
        /// 로그인 창 표시
        /// </summary>
        private async Task ShowLoginWindowAsync()
        {
            try
            {
                // The main window becomes the dialog's owner, so the dialog stays on top of it and
                // centres relative to it.
                var owner = System.Windows.Application.Current.MainWindow;
                var loginWindow = CreateLoginWindow();
                
                loginWindow.Owner = owner;
                
                // ShowDialog blocks this method until the window closes. Only a true dialog result
                // together with LoginSuccessful counts as a login; cancelling leaves everything
                // unchanged.
                var result = loginWindow.ShowDialog();

                if (result == true && loginWindow.LoginSuccessful)
                {
                    // A missing member id becomes 0 and a missing name an empty string before the
                    // session is saved.
                    _sessionService.SaveSession(
                        loginWindow.MemberId ?? 0,
                        loginWindow.MemberName ?? "",
                        loginWindow.Token);

                    // Reads the name back from the session service after saving, so the UI shows
                    // what the session holds.
                    ApplyLoggedInUiState(_sessionService.CurrentMemberName, $"로그인 성공: {_sessionService.CurrentMemberName}");

                    // Awaited before the welcome message, so the message appears only after every
                    // contract and OID request has finished.
                    await UpdateContractInfoAsync();

                    MessageBoxService.Show(
                        $"환영합니다, {_sessionService.CurrentMemberName}님!\n\n" +
                        "이제 프린터를 추가하고 카운터를 수집할 수 있습니다.",
                        "로그인 성공",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBoxService.Show(
                    $"로그인 중 오류 발생:\n\n{ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusText = $"로그인 오류: {ex.Message}";
            }
        }

        /// <summary>
        /// 로그아웃
        /// </summary>
        private void Logout()
        {
            // The confirmation dialog is modal. Anything other than Yes leaves the session
            // untouched.
            var result = MessageBoxService.Show(
                $"{_sessionService.CurrentMemberName}님, 로그아웃하시겠습니까?\n\n" +
                "로그아웃 후에도 로컬에 저장된 프린터 목록과 자동 수집은 계속됩니다.",
                "로그아웃 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Only the session is cleared; the local printer list, the saved file and
                // auto-collection all keep running.
                _sessionService.ClearSession();
                ApplyLoggedOutUiState("로그아웃되었습니다 (자동 수집 계속 실행 중)");
            }
        }

        /// <summary>
        /// Has the same effect as a confirmed Logout, but without the confirmation prompt.
        /// </summary>
        public void OnLoggedOut()
        {
            _sessionService.ClearSession();
            ApplyLoggedOutUiState("로그아웃되었습니다 (자동 수집 계속 실행 중)");
        }

        /// <summary>
        /// Raises notifications for every property that reads the session, since none has a backing
        /// field that could raise them. A non-empty memberName becomes the badge with the 👤 prefix;
        /// null or empty clears it.
        /// </summary>
        private void ApplyLoggedInUiState(string? memberName, string statusText)
        {
            OnPropertyChanged(nameof(IsLoggedIn));
            OnPropertyChanged(nameof(IsNotLoggedIn));
            OnPropertyChanged(nameof(LoginButtonVisibility));
            OnPropertyChanged(nameof(LogoutButtonVisibility));
            OnPropertyChanged(nameof(PrinterManagementVisibility));
            OnPropertyChanged(nameof(AutoCollectIntervalVisibility));
            OnPropertyChanged(nameof(LoginStatusVisibility));
            OnPropertyChanged(nameof(CurrentMemberId));
            OnPropertyChanged(nameof(CurrentMemberName));
            LoginStatusText = !string.IsNullOrEmpty(memberName) ? $"👤 {memberName}" : "";
            StatusText = statusText;
            RefreshAuthCommandStates();
        }

        /// <summary>
        /// loginStatusText defaults to empty, so the badge is cleared unless the caller passes a
        /// marker, as OnSessionChanged does.
        /// </summary>
        private void ApplyLoggedOutUiState(string statusText, string loginStatusText = "")
        {
            OnPropertyChanged(nameof(IsLoggedIn));
            OnPropertyChanged(nameof(IsNotLoggedIn));
            OnPropertyChanged(nameof(LoginButtonVisibility));
            OnPropertyChanged(nameof(LogoutButtonVisibility));
            OnPropertyChanged(nameof(PrinterManagementVisibility));
            OnPropertyChanged(nameof(AutoCollectIntervalVisibility));
            OnPropertyChanged(nameof(LoginStatusVisibility));
            OnPropertyChanged(nameof(CurrentMemberId));
            OnPropertyChanged(nameof(CurrentMemberName));
            LoginStatusText = loginStatusText;
            StatusText = statusText;
            RefreshAuthCommandStates();
        }

        private void RefreshAuthCommandStates()
        {
            // Makes WPF's CommandManager raise RequerySuggested, so commands listening to it
            // re-run CanExecute. This is how the login-gated Add, Remove and Move buttons notice a
            // session change.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// 프린터 추가 창 표시
        /// </summary>
        private async Task ShowAddPrinterWindowAsync()
        {
            // A second login guard behind CanExecute. If the session changed before the command
            // states were re-queried, the user gets a message instead of the window.
            if (!IsLoggedIn)
            {
                MessageBoxService.Show(
                    "프린터를 추가하려면 먼저 로그인해야 합니다.",
                    "로그인 필요",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                var owner = System.Windows.Application.Current.MainWindow;
                // Built with the concrete ApiService and this view model as arguments, and owned
                // by the main window so the dialog stays in front of it.
                var addPrinterWindow = CreateAddPrinterWindow();
                addPrinterWindow.Owner = owner;
                
                addPrinterWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBoxService.Show(
                    $"프린터 추가 중 오류 발생: {ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 다른 지역으로 프린터 장소 이동 - 공통 이동 루틴
        /// </summary>
        private async Task MoveSelectedPrinterLocationAsync()
        {
            // Uses the highlighted row and, through sameSiteOnly, limits the dialog to the
            // printer's current site.
            if (SelectedPrinter == null) return;
            await RelocatePrinterAsync(SelectedPrinter, sameSiteOnly: true);
        }

        /// <summary>
        /// Copies the printer into a PrinterInfo for the location dialog. When the dialog reports
        /// success, it sends a relocation request keyed by ServerId and applies the server's answer
        /// locally. The server either updates the record in place, or creates a new record whose
        /// ids replace the local identity. Exceptions from the dialog or the API end in one error
        /// message.
        /// </summary>
        private async Task RelocatePrinterAsync(Printer printer, bool sameSiteOnly)
        {
            try
            {
                // Null text fields become empty strings, so the dialog never receives nulls for
                // them.
                var printerInfo = new PrinterInfo
                {
                    ServerId = printer.ServerId,
                    IP = printer.IpAddress ?? string.Empty,
                    Manufacturer = printer.Manufacturer ?? string.Empty,
                    Model = printer.Model ?? string.Empty,
                    SerialNumber = printer.SerialNumber ?? string.Empty,
                    Name = printer.Name ?? string.Empty,
                    SiteId = printer.SiteId,
                    DepartmentId = printer.DepartmentId,
                    Location = printer.Location
                };

                var owner = System.Windows.Application.Current.MainWindow;
                var apiService = ResolveApiService();
                // Passes the member id (0 when there is no session), this machine's name, the
                // literal true flag, a site filter that is set only when sameSiteOnly is true, and
                // the current department.
                var relocateWindow = new AddPrinterLocationWindow(
                    apiService,
                    printerInfo,
                    _sessionService.CurrentMemberId ?? 0,
                    Environment.MachineName,
                    true,
                    sameSiteOnly ? printer.SiteId : null,
                    printer.DepartmentId)
                {
                    Owner = owner
                };

                if (relocateWindow.ShowDialog() == true)
                {
                    // Success is read from the dialog's view model, not only from the dialog
                    // result. A true result without RegistrationSuccessful does nothing.
                    var vm = relocateWindow.DataContext as AddPrinterLocationViewModel;
                    if (vm != null && vm.RegistrationSuccessful)
                {
                        StatusText = sameSiteOnly ? "프린터 위치 변경 중..." : "프린터 장소 이동 중...";
                        
                        // Site, department, name and location come from the dialog. The IP address
                        // stays the printer's current one, and MovedBy is the machine name, not
                        // the member.
                        var relocateRequest = new RelocatePrinterRequest
                        {
                            NewSiteId = vm.SelectedSiteIdResult,
                            NewDepartmentId = vm.SelectedDepartmentIdResult,
                            NewName = vm.PrinterName,
                            NewLocation = vm.SelectedLocation,
                            NewIpAddress = printer.IpAddress,
                            Reason = sameSiteOnly ? "위치 변경" : "장소(사이트) 이동",
                            MovedBy = Environment.MachineName
                        };

                        // A printer without a ServerId is sent with id 0.
                        var result = await _apiService.RelocatePrinterAsync(printer.ServerId ?? 0, relocateRequest);
                        if (result.Success)
                        {
                            // In-place update: only site, department, location and name change
                            // locally. The server and instance ids stay as they were.
                            if (result.IsUpdate && result.Printer != null)
                            {
                                printer.SiteId = result.Printer.SiteId;
                                printer.DepartmentId = result.Printer.DepartmentId;
                                printer.Location = result.Printer.Location;
                                printer.Name = result.Printer.Name ?? string.Empty;
                                
                                StatusText = "프린터 위치 변경 완료";
                            }
                            else if (result.NewPrinter != null)
                            {
                                // The server created a new record. The local printer takes its new
                                // server id and instance id, and counts as verified only when an
                                // instance id came back.
                                printer.ServerId = result.NewPrinter.Id;
                                printer.InstanceId = result.NewPrinter.InstanceId;
                                printer.IsServerIdentityVerified = !string.IsNullOrWhiteSpace(result.NewPrinter.InstanceId);
                                printer.SiteId = result.NewPrinter.SiteId;
                                printer.DepartmentId = result.NewPrinter.DepartmentId;
                                printer.Location = result.NewPrinter.Location;
                                printer.Name = result.NewPrinter.Name ?? string.Empty;
                                
                                // A missing instance id is passed as an empty string.
                                _localStorageService.SyncWithServer(printer, result.NewPrinter.InstanceId ?? "");
                                
                                StatusText = "프린터 장소 이동 완료";
                            }

                            // Saved and refreshed in both success branches, even when the server
                            // returned neither shape and nothing changed locally.
                            await _localStorageService.SavePrintersAsync(Printers);
                            RefreshPrinterInList(printer);

                            MessageBoxService.Show(
                                result.Message ?? "프린터 이동이 완료되었습니다.",
                                sameSiteOnly ? "위치 변경 완료" : "장소 이동 완료",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBoxService.Show(
                                $"프린터 이동 실패: {result.Message}",
                                "이동 실패",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            StatusText = "프린터 이동에 실패했습니다.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxService.Show(
                    $"프린터 이동 처리 중 오류 발생: {ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 프린터 추가 및 OID 조회
        /// </summary>
        private async Task AddPrinterWithOidAsync(PrinterInfo printerInfo)
        {
            // Builds a local printer from the registration info, tries to fetch OID mappings,
            // collects counters once, and uploads them when a server id is known. It then adds the
            // printer, replacing any entry with the same IP or serial, and saves. OID, counter and
            // upload failures are absorbed so the printer is still added; only a failure outside
            // them removes it again.
            Printer? newPrinter = null;
            
            try
            {
                newPrinter = new Printer
                {
                    Id = Printers.Select(p => p.Id).DefaultIfEmpty().Max() + 1,
                    Name = $"{printerInfo.Manufacturer} {printerInfo.Model}",
                    IpAddress = printerInfo.IP,
                    Manufacturer = printerInfo.Manufacturer,
                    Model = printerInfo.Model,
                    SerialNumber = printerInfo.SerialNumber,
                    InstanceId = printerInfo.InstanceId,
                    IsServerIdentityVerified = printerInfo.IsServerIdentityVerified,
                    ServerId = printerInfo.ServerId,
                    SiteId = printerInfo.SiteId,
                    SiteName = printerInfo.SiteName,
                    DepartmentId = printerInfo.DepartmentId,
                    Location = printerInfo.Location,
                    Community = "public",
                    Status = "Online",
                    RegisteredAt = DateTime.Now,
                    ComputerName = printerInfo.ComputerName
                };

                StatusText = $"OID 조회 중: {newPrinter.Manufacturer} {newPrinter.Model}...";

                // OID 조회
                if (!string.IsNullOrEmpty(newPrinter.Manufacturer) && !string.IsNullOrEmpty(newPrinter.Model))
                {
                    // The lookup runs only when both manufacturer and model are present. Its
                    // outcome changes only the mappings and the status text and never stops the
                    // add.
                    try
                    {
                        var oidResult = await OidLookupHelper.LookupWithFallbackAsync(
                            _apiService,
                            newPrinter.Manufacturer,
                            newPrinter.Model,
                            "MainWindow.AddPrinterWithOid");
                        
                        if (OidLookupHelper.HasMappings(oidResult))
                        {
                            // HasMappings has already confirmed a usable result, which is why the
                            // null-forgiving operator is used. A null mapping list still falls
                            // back to an empty sequence.
                            newPrinter.OidMappings = OidLookupHelper.ToLocalMappings(oidResult!.OidMappings ?? Enumerable.Empty<OidMappingDto>());
                            newPrinter.LastOidUpdateAt = DateTime.UtcNow;
                            StatusText = $"OID 조회 완료: {oidResult.OidMappings?.Count ?? 0}개 ({oidResult.MatchType})";
                        }
                        else
                        {
                            StatusText = $"OID 조회 실패: {oidResult?.Message} (계속 진행)";
                        }
                    }
                    catch (Exception oidEx)
                    {
                        StatusText = $"OID 조회 오류: {oidEx.Message} (계속 진행)";
                    }
                }

                // 카운터 수집
                StatusText = $"카운터 수집 중: {newPrinter.Name}...";

                try
                {
                    // Counters are read directly through the counter collection service, not the
                    // auto-collection service used by the collect commands.
                    var counterData = await _counterCollectionService.CollectCountersAsync(newPrinter);
                    newPrinter.CounterData = counterData;
                    newPrinter.LastCollectedAt = counterData.CollectedAt;

                    if (counterData.IsSuccess)
                    {
                        newPrinter.Status = "Online";
                        
                        // The upload happens only when the registration supplied a server id.
                        // Otherwise the counters stay local until a later collection.
                        if (printerInfo.ServerId.HasValue)
                        {
                            newPrinter.ServerId = printerInfo.ServerId.Value;
                            
                            StatusText = "서버로 데이터 전송 중...";
                            try
                            {
                                var uploadData = CreatePrinterDataDto(newPrinter, counterData);
                                var uploaded = await _apiService.SendPrinterDataAsync(uploadData);
                                // A false return keeps the collected counters and only changes the
                                // status text.
                                StatusText = uploaded ? "서버 전송 완료" : "서버 전송 실패 (카운터는 수집됨)";
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        newPrinter.Status = "Offline";
                        StatusText = $"카운터 수집 실패: {counterData.ErrorMessage}";
                    }
                }
                catch (Exception counterEx)
                {
                    // A thrown collection becomes a failed CounterData carrying the exception
                    // message, so the grid and the added-printer message both see a failure rather
                    // than missing data.
                    newPrinter.Status = "Offline";
                    newPrinter.CounterData = new PrinterCounterData 
                    { 
                        IsSuccess = false, 
                        ErrorMessage = counterEx.Message,
                        CollectedAt = DateTime.Now
                    };
                    StatusText = $"카운터 수집 오류: {counterEx.Message}";
                }

                // 중복 체크 및 UI 업데이트
                var existingPrinter = Printers.FirstOrDefault(p => 
                    (!string.IsNullOrEmpty(p.IpAddress) && p.IpAddress == newPrinter.IpAddress) || 
                    (!string.IsNullOrEmpty(p.SerialNumber) && p.SerialNumber == newPrinter.SerialNumber));
                
                // An existing entry matches on the same non-empty IP or the same non-empty serial.
                // The old entry is removed and the new one appended, so an update also moves that
                // printer to the end of the list.
                if (existingPrinter != null)
                {
                    Printers.Remove(existingPrinter);
                    StatusText = "기존 프린터 정보 업데이트 중...";
                }

                Printers.Add(newPrinter);
                // Required for the printer count, the empty-state panel and the site name to
                // follow the change.
                UpdatePrinterCount();

                // JSON 파일에 저장
                await _localStorageService.SavePrintersAsync(Printers);

                // The message box is shown before the final status text is set.
                ShowPrinterAddedMessage(newPrinter);

                StatusText = $"프린터 추가됨: {newPrinter.Name}";
            }
            catch (Exception ex)
            {
                // Rolls back only when the failure came after the insertion, for example in the
                // save. Earlier failures never added the printer.
                if (newPrinter != null && Printers.Contains(newPrinter))
                {
                    Printers.Remove(newPrinter);
                    UpdatePrinterCount();
                }
                
                MessageBoxService.Show(
                    $"프린터 추가 중 오류 발생:\n\n{ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                StatusText = $"오류: {ex.Message}";
            }
        }

        /// <summary>
        /// AddPrinterWindow에서 프린터 등록 완료 시 호출되는 메서드
        /// </summary>
        public async void OnPrinterRegistered(PrinterInfo printerInfo, int serverId, int? siteId)
        {
            // This is an async void callback. It stamps the registration's server id and site onto
            // the info object before the add. AddPrinterWithOidAsync catches its own errors, so
            // this catch sees only what escapes that method.
            try
            {
                printerInfo.ServerId = serverId;
                printerInfo.SiteId = siteId;
                await AddPrinterWithOidAsync(printerInfo);
            }
            catch (Exception ex)
            {
                MessageBoxService.Show(
                    $"프린터 등록 중 오류 발생:\n\n{ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Counter lines appear only after a successful collection, and each line only when its
        /// value is present. Toner is shown as the raw level followed by a percent sign.
        /// </summary>
        private void ShowPrinterAddedMessage(Printer printer)
        {
            var message = $"프린터가 성공적으로 추가되었습니다!\n\n" +
                         $"이름: {printer.Name}\n" +
                         $"IP: {printer.IpAddress}\n" +
                         $"제조사: {printer.Manufacturer}\n" +
                         $"모델: {printer.Model}\n" +
                         $"시리얼번호: {printer.SerialNumber}\n" +
                         $"OID 개수: {printer.OidMappings.Count}개\n";

            if (printer.CounterData != null && printer.CounterData.IsSuccess)
            {
                message += $"\n수집된 카운터:\n";
                if (printer.CounterData.TotalPrintCount.HasValue)
                    message += $"- 총 인쇄: {printer.CounterData.TotalPrintCount:N0}매\n";
                if (printer.CounterData.BlackPrintCount.HasValue)
                    message += $"- 흑백 인쇄: {printer.CounterData.BlackPrintCount:N0}매\n";
                if (printer.CounterData.ColorPrintCount.HasValue)
                    message += $"- 컬러 인쇄: {printer.CounterData.ColorPrintCount:N0}매\n";
                if (printer.CounterData.BlackTonerLevel.HasValue)
                    message += $"- 토너(Black): {printer.CounterData.BlackTonerLevel}%\n";
            }

            MessageBoxService.Show(message, "프린터 추가 완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// 선택된 프린터 삭제 (로컬에서만 삭제)
        /// </summary>
        private async Task RemoveSelectedPrintersAsync()
        {
            // ToList takes a snapshot, so removing items later does not change the sequence being
            // enumerated.
            var selectedPrinters = Printers.Where(p => p.IsSelected).ToList();

            if (!selectedPrinters.Any())
            {
                MessageBoxService.Show(
                    "삭제할 프린터를 선택하세요.\n\n" +
                    "각 프린터 앞의 체크박스를 선택한 후 삭제 버튼을 클릭하세요.",
                    "선택 없음",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Each checked printer is listed as a bullet with its name and IP, so the user sees
            // exactly what will go.
            var printerNames = string.Join("\n", selectedPrinters.Select(p => $"• {p.Name} ({p.IpAddress})"));
            var result = MessageBoxService.Show(
                $"선택한 {selectedPrinters.Count}개의 프린터를 로컬 목록에서 삭제하시겠습니까?\n\n" +
                $"{printerNames}\n\n" +
                $"※ 주의: 이 작업은 로컬 목록에서만 삭제되며, 서버에 등록된 프린터는 영향을 받지 않습니다.",
                "프린터 삭제 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                foreach (var printer in selectedPrinters)
                {
                    // Removal is local only; no API call is made here.
                    Printers.Remove(printer);
                }

                // Keeps the count, the empty-state panel and the site name in step after the
                // removals.
                UpdatePrinterCount();

                // JSON 파일에도 저장
                await _localStorageService.SavePrintersAsync(Printers);

                StatusText = $"{selectedPrinters.Count}개의 프린터가 로컬 목록에서 삭제됨";
            }
        }

        /// <summary>
        /// OID 및 프린터 상태 진단
        /// </summary>
        private void DiagnosePrinter(Printer? printer)
        {
            if (printer == null) return;

            var diagnosticWindow = new DiagnosticWindow(_apiService, ResolveCounterCollectionService(), printer)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            diagnosticWindow.ShowDialog();
        }

        /// <summary>
        /// 시작 프로그램 등록 여부
        /// </summary>
        public bool IsStartupRegistered
        {
            get => _isStartupRegistered;
            private set
            {
                // SetProperty returns true only on an actual change, so the button text is
                // notified only when the flag really flips.
                if (SetProperty(ref _isStartupRegistered, value))
                {
                    OnPropertyChanged(nameof(StartupButtonText));
                }
            }
        }

        private bool _isStartupRegistered;

        /// <summary>
        /// 시작 프로그램 버튼 텍스트
        /// </summary>
        public string StartupButtonText => IsStartupRegistered ? "✓ 시작프로그램 등록됨" : "시작프로그램 등록";

        /// <summary>
        /// 시작 프로그램 등록/해제
        /// </summary>
        private void ToggleStartup()
        {
            try
            {
                bool success;

                // The direction of the toggle comes from StartupManager's live check, not from
                // IsStartupRegistered. A stale property therefore still toggles correctly.
                if (Helpers.StartupManager.IsRegistered())
                {
                    success = Helpers.StartupManager.Unregister();
                    if (success)
                    {
                        IsStartupRegistered = false;
                        MessageBoxService.Show(
                            "시작 프로그램에서 해제되었습니다.\n\n다음 Windows 시작 시 자동으로 실행되지 않습니다.",
                            "시작 프로그램 해제",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                else
                {
                    success = Helpers.StartupManager.Register();
                    if (success)
                    {
                        IsStartupRegistered = true;
                        MessageBoxService.Show(
                            "시작 프로그램에 등록되었습니다.\n\n다음 Windows 시작 시 자동으로 실행됩니다.",
                            "시작 프로그램 등록",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }

                // Both branches share one error message on failure, and the property then keeps
                // its old value.
                if (!success)
                {
                    MessageBoxService.Show(
                        "시작 프로그램 설정에 실패했습니다.\n\n관리자 권한이 필요할 수 있습니다.",
                        "오류",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBoxService.Show(
                    $"시작 프로그램 설정 중 오류가 발생했습니다.\n\n{ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 시작 프로그램 등록 상태 확인
        /// </summary>
        public void CheckStartupRegistration()
        {
            try
            {
                // Any exception leaves the property unchanged, so it stays false until a check
                // succeeds.
                IsStartupRegistered = Helpers.StartupManager.IsRegistered();
            }
            catch
            {
                // 에러 발생 시 무시
            }
        }

        #region Private Methods

        /// <summary>
        /// 로컬 JSON에서 프린터 불러오기
        /// </summary>
        private async Task LoadPrintersFromLocalAsync()
        {
            try
            {
                // Each printer is added to the list before its own OID lookup, and lookups run one
                // after another. The grid therefore fills gradually while the lookups finish.
                var printers = await _localStorageService.LoadPrintersAsync();

                foreach (var printer in printers)
                {
                    Printers.Add(printer);

                    // Only printers without mappings that have both manufacturer and model are
                    // looked up. A failed lookup leaves that printer without mappings and moves
                    // on.
                    if (printer.OidMappings == null || !printer.OidMappings.Any())
                    {
                        if (!string.IsNullOrEmpty(printer.Manufacturer) && !string.IsNullOrEmpty(printer.Model))
                        {
                            try
                            {
                                var oidResult = await OidLookupHelper.LookupWithFallbackAsync(
                                    _apiService,
                                    printer.Manufacturer,
                                    printer.Model,
                                    "MainWindow.LoadPrinters");
                                
                                if (OidLookupHelper.HasMappings(oidResult))
                                {
                                    printer.OidMappings = OidLookupHelper.ToLocalMappings(oidResult!.OidMappings ?? Enumerable.Empty<OidMappingDto>());
                                    printer.LastOidUpdateAt = DateTime.UtcNow;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                // The list is saved when any printer has mappings, including ones loaded with
                // mappings already present, so a normal start usually rewrites the file.
                if (printers.Any(p => p.OidMappings != null && p.OidMappings.Any()))
                {
                    await _localStorageService.SavePrintersAsync(Printers);
                }

                // Updates the count, the empty-state panel and the site name once, after the whole
                // list has loaded.
                UpdatePrinterCount();

                if (Printers.Count > 0)
                {
                    StatusText = $"{Printers.Count}대의 프린터 로드됨";
                }
            }
            catch (Exception ex)
            {
                StatusText = $"프린터 로드 실패: {ex.Message}";
            }
        }

        /// <summary>
        /// 로컬 설정 로드
        /// </summary>
        private async Task LoadAppSettingsAsync()
        {
            try
            {
                var settings = await _localStorageService.LoadSettingsAsync();
                // A missing settings object or a non-positive interval keeps the service's
                // default. The value is written to the service directly, not through
                // CollectionIntervalMinutes, so loading does not trigger a re-save.
                if (settings != null && settings.AutoCollectIntervalMinutes > 0)
                {
                    _autoCollectionService.IntervalMinutes = settings.AutoCollectIntervalMinutes;
                    OnPropertyChanged(nameof(CollectionIntervalMinutes));
                }
            }
            catch (Exception)
            {
                // 무시
            }
        }

        /// <summary>
        /// 로컬 설정 저장
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            try
            {
                // Builds a fresh AppSettings object that carries only the current interval.
                var settings = new OjX.Core.Models.AppSettings
                {
                    AutoCollectIntervalMinutes = this.CollectionIntervalMinutes
                };
                await _localStorageService.SaveSettingsAsync(settings);
            }
            catch (Exception)
            {
                // 무시
            }
        }

        /// <summary>
        /// 서버 ID 누락된 프린터들을 자동으로 업데이트
        /// </summary>
        private async Task UpdateMissingServerIdsAsync()
        {
            // Runs fire-and-forget after loading. It waits 2 seconds, then asks the server by IP
            // about every printer that has an IP but no ServerId, one at a time with a 100 ms
            // pause. A hit with a ServerId fills it in, and a returned InstanceId also marks the
            // identity as verified.
            try
            {
                await Task.Delay(2000);

                // This snapshot is taken once and reused later to count how many printers were
                // matched.
                var printersWithoutServerId = Printers
                    .Where(p => !p.ServerId.HasValue && !string.IsNullOrEmpty(p.IpAddress))
                    .ToList();

                if (!printersWithoutServerId.Any())
                {
                    return;
                }

                bool anyUpdated = false;

                foreach (var printer in printersWithoutServerId)
                {
                    try
                    {
                        // Each request has its own catch, so one failed lookup does not stop the
                        // loop.
                        var response = await _apiService.SearchPrinterByIpAsync(printer.IpAddress);

                        if (response.IsRegisteredOnServer)
                        {
                            if (response.ServerId.HasValue)
                            {
                                printer.ServerId = response.ServerId.Value;
                                if (!string.IsNullOrEmpty(response.InstanceId))
                                {
                                    printer.InstanceId = response.InstanceId;
                                    printer.IsServerIdentityVerified = true;
                                }
                                anyUpdated = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // 무시
                    }

                    await Task.Delay(100);
                }

                if (anyUpdated)
                {
                    await _localStorageService.SavePrintersAsync(Printers);

                    // Status changes go through the dispatcher, so they run on the UI thread
                    // whichever thread this continuation is on.
                    await _dispatcher.InvokeAsync(() =>
                    {
                        // Counts within the snapshot, so 5 candidates of which 3 were matched
                        // reports 3.
                        int updatedCount = printersWithoutServerId.Count(p => p.ServerId.HasValue);
                        StatusText = $"{updatedCount}개 프린터의 서버 연결 완료";
                    });

                    // After 3 seconds the status returns to the login line or the ready text.
                    await Task.Delay(3000);

                    await _dispatcher.InvokeAsync(() =>
                    {
                        StatusText = IsLoggedIn ? $"로그인 상태: {CurrentMemberName}" : "준비 완료";
                    });
                }
            }
            catch (Exception)
            {
                // 에러 발생해도 앱은 계속 실행
            }
        }

        /// <summary>
        /// 계약 정보 및 OID 매핑 최신 상태 업데이트
        /// </summary>
        private async Task UpdateContractInfoAsync()
        {
            // Works in three phases. First, missing InstanceIds are filled from the copy on disk,
            // matching by ServerId and then by serial plus IP, ignoring case. Second, contracts
            // are fetched in parallel for every printer with a site and an id or serial. Third,
            // OID mappings are synced. If any phase changed something, the list is saved and a
            // completion note shows for 3 seconds.
            if (!Printers.Any()) return;

            StatusText = "계약 정보 및 OID 업데이트 중...";
            CollectionStatus = "계약/OID 갱신 중...";
            bool isUpdated = false;

            try
            {
                // Reads the saved file, not the in-memory list, because the in-memory printers
                // being fixed are exactly the ones missing an InstanceId.
                var cachedPrinters = await _localStorageService.LoadPrintersAsync();

                foreach (var printer in Printers.Where(p => string.IsNullOrWhiteSpace(p.InstanceId)))
                {
                    Printer? cached = null;

                    if (printer.ServerId.HasValue)
                    {
                        // The first match needs the same ServerId and a non-blank InstanceId in
                        // the cached copy.
                        cached = cachedPrinters.FirstOrDefault(p => p.ServerId == printer.ServerId && !string.IsNullOrWhiteSpace(p.InstanceId));
                    }

                    // The fallback match needs both serial and IP on the in-memory printer;
                    // printers lacking either keep a blank InstanceId.
                    if (cached == null && !string.IsNullOrWhiteSpace(printer.SerialNumber) && !string.IsNullOrWhiteSpace(printer.IpAddress))
                    {
                        cached = cachedPrinters.FirstOrDefault(p =>
                            !string.IsNullOrWhiteSpace(p.InstanceId)
                            && string.Equals(p.SerialNumber, printer.SerialNumber, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(p.IpAddress, printer.IpAddress, StringComparison.OrdinalIgnoreCase));
                    }

                    if (cached != null && !string.IsNullOrWhiteSpace(cached.InstanceId))
                    {
                        printer.InstanceId = cached.InstanceId;
                        isUpdated = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            // All requests start together and Task.WhenAll waits for every one of them. A failed
            // request leaves that printer's existing contract untouched.
            await Task.WhenAll(Printers.Select(async printer =>
            {
                if (printer.SiteId.HasValue &&
                    (!string.IsNullOrEmpty(printer.InstanceId) || !string.IsNullOrEmpty(printer.SerialNumber)))
                {
                    try
                    {
                        var contractInfo = await _apiService.GetPrinterContractAsync(printer.InstanceId, printer.SerialNumber, printer.SiteId);
                        if (contractInfo != null)
                        {
                            printer.ContractInfo = contractInfo;
                            isUpdated = true;
                        }
                    }
                    catch (Exception)
                    {
                        // 개별 프린터 계약정보 로드 실패 시 무시
                    }
                }
            }));

            // 전역 OID 매핑 캐시도 함께 갱신합니다.
            try
            {
                CollectionStatus = "OID 매핑 갱신 중...";
                // Passes a copy of the list, so the sync works on a snapshot. A true result counts
                // as a change to save.
                var oidUpdated = await _oidSyncService.SyncOidMappingsAsync(Printers.ToList());
                if (oidUpdated)
                {
                    isUpdated = true;
                }
            }
            catch (Exception)
            {
            }

            if (isUpdated)
            {
                await _localStorageService.SavePrintersAsync(Printers);

                StatusText = "계약 정보 및 OID 업데이트 완료";
                CollectionStatus = "계약/OID 갱신 완료";

                // After 3 seconds only CollectionStatus is cleared; StatusText keeps the
                // completion message.
                await Task.Delay(3000);
                CollectionStatus = "";
            }
            else
            {
                // With nothing changed, the status falls back to the loaded-count line, or to
                // ready when the list is empty.
                StatusText = Printers.Count > 0 ? $"{Printers.Count}대의 프린터 로드됨" : "준비 완료";
                CollectionStatus = "";
            }
        }

        /// <summary>
        /// 청구 시작 후 1개월 경과 또는 계약 만료 시 계약 정보 강제 갱신
        /// </summary>
        private async Task CheckAndRefreshContractInfoAsync()
        {
            // Stops at the first printer whose contract has passed one month after its billing
            // start, or its end date, and then refreshes every printer's contract once. Because
            // this runs after each completed collection, a contract that stays past its end date
            // causes a full refresh on every collection.
            if (!Printers.Any()) return;

            bool needsRefresh = false;
            var now = DateTime.Now;

            foreach (var printer in Printers)
            {
                if (printer.ContractInfo != null)
                {
                    if (printer.ContractInfo.BillingStartDate.HasValue)
                    {
                        // AddMonths clamps to the end of the shorter month, so a billing start on
                        // the 31st refreshes on the last day of the following month.
                        var refreshPoint = printer.ContractInfo.BillingStartDate.Value.AddMonths(1);
                        if (now >= refreshPoint)
                        {
                            needsRefresh = true;
                            break;
                        }
                    }

                    // Compared against local now, and only a time strictly after EndDate counts as
                    // expired.
                    if (now > printer.ContractInfo.EndDate)
                    {
                        needsRefresh = true;
                        break;
                    }
                }
            }

            if (needsRefresh)
            {
                await UpdateContractInfoAsync();
            }
        }

        private ApiService ResolveApiService()
        {
            // Returns the injected service when it is the concrete ApiService; otherwise it builds
            // a new one, because the windows it is passed to take the concrete type.
            return _apiService as ApiService ?? new ApiService();
        }

        private CounterCollectionService ResolveCounterCollectionService()
        {
            return _counterCollectionService as CounterCollectionService ?? new CounterCollectionService();
        }

        private LoginWindow CreateLoginWindow()
        {
            return new LoginWindow(ResolveApiService());
        }

        private AddPrinterWindow CreateAddPrinterWindow()
        {
            // The add-printer window receives this view model along with the concrete API service.
            return new AddPrinterWindow(ResolveApiService(), this);
        }

        private PrinterDataDto CreatePrinterDataDto(Printer printer, PrinterCounterData counterData)
        {
            // Passes the member, the printer's identity (server id, verified flag, instance id),
            // the site and descriptive fields, together with the counters, to
            // CounterUploadService's shared builder, typed as PrinterDataDto.
            return CounterUploadService.CreateUploadData<PrinterDataDto>(
                CurrentMemberId,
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

        private void RefreshPrinterInList(Printer printer)
        {
            // A printer that is not in the list gives -1 and is ignored.
            int index = Printers.IndexOf(printer);
            if (index >= 0)
            {
                // 인덱스를 삭제/삽입하는 대신 직접 교체하여 스크롤 위치 유지
                _dispatcher.Invoke(() =>
                {
                    // Assigning the same object back at its index raises a Replace notification,
                    // so the grid re-reads that row. Invoke runs inline when already on the UI
                    // thread.
                    Printers[index] = printer;
                });
            }
        }

        private void UpdatePrinterCount()
        {
            // Call this after every add or remove, because none of these values updates itself
            // when the collection changes.
            PrinterCount = Printers.Count;
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(EmptyStateVisibility));

            UpdateCurrentSiteName();
        }

        private void UpdateCurrentSiteName()
        {
            // The site shown is taken from the first printer, so list order decides it when
            // printers belong to different sites. An empty list or a blank name clears it.
            if (Printers.Count > 0 && !string.IsNullOrEmpty(Printers[0].SiteName))
            {
                CurrentSiteName = Printers[0].SiteName ?? string.Empty;
            }
            else
            {
                CurrentSiteName = "";
            }
        }

        private void ShowRejectionReasonsDialog(BatchUploadResult result)
        {
            if (result.RejectionReasons == null || !result.RejectionReasons.Any())
            {
                return;
            }

            var reasonsText = string.Join("\n\n", 
                result.RejectionReasons.Select((r, i) => $"{i + 1}. {r}"));

            bool isPrinterInactive = result.RejectionReasons.Any(r => 
                r.Contains("비활성") || r.Contains("Inactive") || r.Contains("PrinterInactive"));

            var message = $"⚠️ 서버에서 {result.RejectedRecords}개의 데이터를 거부했습니다.\n\n" +
                         $"거부 사유:\n\n{reasonsText}\n\n" +
                         $"━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n\n";

            if (isPrinterInactive)
            {
                message += $"📌 프린터 이전 안내:\n" +
                          $"거부된 프린터는 다른 장소로 이전되어 비활성화되었을 수 있습니다.\n\n" +
                          $"👉 해결 방법:\n" +
                          $"1. 이 컴퓨터의 프린터 목록에서 해당 프린터를 삭제하세요.\n" +
                          $"2. 새 장소에서 프린터를 다시 등록하세요.\n" +
                          $"3. 새 장소의 BRIRETO 클라이언트에서 카운터를 수집하세요.\n\n";
            }
            else
            {
                message += $"💡 해결 방법:\n" +
                          $"• 구독 만료: 구독을 갱신하세요\n" +
                          $"• 프린터 미승인: 관리자 승인 대기 중입니다\n" +
                          $"• 프린터 비활성화: 프린터를 활성화하세요\n" +
                          $"• 회원 비활성화: 관리자에게 문의하세요\n\n";
            }

            message += $"전송 결과:\n" +
                      $"✓ 신규: {result.NewRecords}개\n" +
                      $"✓ 업데이트: {result.UpdatedRecords}개\n" +
                      $"✗ 거부: {result.RejectedRecords}개";

            MessageBoxService.Show(
                message,
                "서버 데이터 거부 알림",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        #endregion

        /// <summary>
        /// 리소스 정리 및 이벤트 구독 해제
        /// </summary>
        public void Cleanup()
        {
            // Detaches the session, progress and timer-tick handlers that the constructor
            // attached, then disposes the auto-collection service. The view model should not be
            // used for collection after this.
            _sessionService.SessionChanged -= OnSessionChanged;
            
            _autoCollectionService.StateChanged -= OnAutoCollectionStateChanged;
            _autoCollectionService.CollectionProgress -= OnCollectionProgress;
            _autoCollectionService.CollectionCompleted -= OnCollectionCompleted;
            _autoCollectionService.CollectionTimerTicked -= OnCollectionTimerTicked;
            
            _autoCollectionService.Dispose();
        }
        private Printer? _selectedPrinter;

        /// <summary>
        /// Field initializers run before the constructor body, so this text is replaced by the
        /// versioned title in the constructor.
        /// </summary>
        private string _windowTitle = "BRIRETO - 프린터 관리 프로그램";
    }
}
