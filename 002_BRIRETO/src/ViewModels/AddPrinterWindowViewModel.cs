/*
 * Drives the add-printer window: sign-in, finding printers on the network, reading their counters
 * and toner, and registering, installing or relocating the chosen ones in the account. Sign-in
 * either reuses a saved session or calls the API; the stored member data then gates the add and
 * info-registration actions. A single-address scan or a full network sweep fills FoundPrinters,
 * and each printer found gets OID mappings from the server before its counters are read. The add
 * flow runs the selected printers one after another through a serial lookup and then a new, move,
 * install or existing-printer branch. Dialogs and window closing are requested through events that
 * the view answers with awaitable tasks, so each step waits for the user's choice.
 */
using Microsoft.Extensions.DependencyInjection;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using BRIRETO.Infrastructure;
using BRIRETO.Models;
using BRIRETO.Services;
using BRIRETO.Services.Calculators;
using OjX.Core.Models;
using OjX.Core.Services;
using ICounterCollectionService = BRIRETO.Services.ICounterCollectionService;
using CounterCollectionService = BRIRETO.Services.CounterCollectionService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace BRIRETO.ViewModels
{
    /// <summary>
    /// All dialogs go through the Func-typed events, which the view model awaits. If a handler is
    /// missing, the calling step falls back to a default such as MessageBoxResult.None, Failed or
    /// Cancelled instead of opening a window.
    /// </summary>
    public class AddPrinterWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Serves login, OID mapping lookups, serial searches and relocation calls; the constructor
        /// throws if it is null.
        /// </summary>
        private readonly IApiService _apiService;
        private readonly SnmpPrinterScanner _snmpScanner;
        private readonly ManualPrinterSearchService _manualPrinterSearchService;
        private readonly SnmpTonerReader _tonerReader;
        private readonly ICounterCollectionService _counterCollectionService;
        /// <summary>
        /// Optional. OnPrinterRegistered forwards a registration to it only when both it and a
        /// server id are present.
        /// </summary>
        private readonly MainWindowViewModel? _mainViewModel;
        /// <summary>
        /// Holds the mapping from printer to local instance ID; it is read during counter
        /// collection and synced with server IDs during registration.
        /// </summary>
        private readonly ILocalStorageService _storageService;

        #region Login Properties

        private string _email = string.Empty;
        public string Email
        {
            get => _email;
            set
            {
                // SetProperty reports true only when the value really changed, so the login button
                // re-evaluates CanLogin only on real edits.
                if (SetProperty(ref _email, value))
                {
                    LoginCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string _password = string.Empty;
        public string Password
        {
            get => _password;
            set
            {
                if (SetProperty(ref _password, value))
                {
                    LoginCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Always the opposite of IsLoginInfoVisible after ApplyLoginResult, which sets the pair
        /// together to swap the form for the account summary.
        /// </summary>
        private bool _isLoginFormVisible = true;
        public bool IsLoginFormVisible
        {
            get => _isLoginFormVisible;
            set => SetProperty(ref _isLoginFormVisible, value);
        }

        private bool _isLoginInfoVisible = false;
        public bool IsLoginInfoVisible
        {
            get => _isLoginInfoVisible;
            set => SetProperty(ref _isLoginInfoVisible, value);
        }

        private string _accountEmailText = string.Empty;
        public string AccountEmailText
        {
            get => _accountEmailText;
            set => SetProperty(ref _accountEmailText, value);
        }

        private string _printerCountText = string.Empty;
        public string PrinterCountText
        {
            get => _printerCountText;
            set => SetProperty(ref _printerCountText, value);
        }

        private string _statusText = string.Empty;
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Stays unset until ApplyLoginResult picks green, orange or red.
        /// </summary>
        private Brush _statusTextColor;
        public Brush StatusTextColor
        {
            get => _statusTextColor;
            set => SetProperty(ref _statusTextColor, value);
        }

        private string _computerName = string.Empty;
        public string ComputerName
        {
            get => _computerName;
            set => SetProperty(ref _computerName, value);
        }

        #endregion

        #region Scan Properties

        private string _ipAddress = string.Empty;
        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }

        /// <summary>
        /// ObservableCollection raises CollectionChanged only when items are added, removed or
        /// cleared, not when an item's selection flag flips. That is why PrinterSelectedCommand
        /// exists to refresh the buttons.
        /// </summary>
        private ObservableCollection<PrinterInfo> _foundPrinters = new ObservableCollection<PrinterInfo>();
        public ObservableCollection<PrinterInfo> FoundPrinters
        {
            get => _foundPrinters;
            set => SetProperty(ref _foundPrinters, value);
        }

        private bool _isScanningPanelVisible = false;
        public bool IsScanningPanelVisible
        {
            get => _isScanningPanelVisible;
            set => SetProperty(ref _isScanningPanelVisible, value);
        }

        private bool _isEmptySearchPanelVisible = true;
        public bool IsEmptySearchPanelVisible
        {
            get => _isEmptySearchPanelVisible;
            set => SetProperty(ref _isEmptySearchPanelVisible, value);
        }

        /// <summary>
        /// Holds a percentage from 0 to 100 that the single scan sets in fixed steps and the full
        /// scan sets from completed/total.
        /// </summary>
        private int _scanProgressValue = 0;
        public int ScanProgressValue
        {
            get => _scanProgressValue;
            set => SetProperty(ref _scanProgressValue, value);
        }

        /// <summary>
        /// Default text shown on the scanning panel; both scan methods overwrite it before the
        /// panel becomes visible.
        /// </summary>
        private string _scanStatusText = "네트워크 검색 중...";
        public string ScanStatusText
        {
            get => _scanStatusText;
            set => SetProperty(ref _scanStatusText, value);
        }

        private bool _isScanEnabled = true;
        public bool IsScanEnabled
        {
            get => _isScanEnabled;
            set => SetProperty(ref _isScanEnabled, value);
        }

        private bool _isFullScanEnabled = true;
        public bool IsFullScanEnabled
        {
            get => _isFullScanEnabled;
            set => SetProperty(ref _isFullScanEnabled, value);
        }

        private bool _isAddSelectedEnabled = false;
        public bool IsAddSelectedEnabled
        {
            get => _isAddSelectedEnabled;
            set => SetProperty(ref _isAddSelectedEnabled, value);
        }

        private bool _isRegisterPrinterInfoEnabled = false;
        public bool IsRegisterPrinterInfoEnabled
        {
            get => _isRegisterPrinterInfoEnabled;
            set => SetProperty(ref _isRegisterPrinterInfoEnabled, value);
        }

        /// <summary>
        /// UpdateButtonStates rewrites this to show the selection count whenever more than one
        /// printer is selected.
        /// </summary>
        private string _addSelectedButtonText = "프린터추가/이동";
        public string AddSelectedButtonText
        {
            get => _addSelectedButtonText;
            set => SetProperty(ref _addSelectedButtonText, value);
        }

        #endregion

        #region Error Message

        /// <summary>
        /// Carries error text as well as progress and success text; ErrorMessageColor tells them
        /// apart (red, blue or green).
        /// </summary>
        private string _errorMessage;
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        private bool _hasError = false;
        public bool HasError
        {
            get => _hasError;
            set => SetProperty(ref _hasError, value);
        }

        private Brush _errorMessageColor = Brushes.Red;
        public Brush ErrorMessageColor
        {
            get => _errorMessageColor;
            set => SetProperty(ref _errorMessageColor, value);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// These values are read by the host once the window closes. Only ApplyLoginResult, Logout
        /// and OnPrinterRegistered write them inside this class.
        /// </summary>
        public bool LoginSuccessful { get; private set; } = false;
        public string? MemberEmail { get; private set; }
        public int? MemberId { get; private set; }
        public string? MemberName { get; private set; }
        public string? Token { get; private set; }
        /// <summary>
        /// Holds the counts taken at login; no registration in this class updates them, so success
        /// messages show the login-time figures.
        /// </summary>
        public int CurrentPrinterCount { get; private set; } = 0;
        public int MaxPrinters { get; private set; } = 0;
        /// <summary>
        /// SelectedPrinter and PrinterRegistered are set together by OnPrinterRegistered and report
        /// the last printer registered in this window.
        /// </summary>
        public PrinterInfo? SelectedPrinter { get; private set; }
        public bool PrinterRegistered { get; private set; } = false;

        #endregion

        #region Commands

        /// <summary>
        /// Only the login, add and info-registration commands have CanExecute predicates. The scan
        /// commands are gated by the IsScanEnabled and IsFullScanEnabled bindings.
        /// </summary>
        public AsyncRelayCommand LoginCommand { get; }
        public AsyncRelayCommand ScanCommand { get; }
        public AsyncRelayCommand FullScanCommand { get; }
        public AsyncRelayCommand AddSelectedCommand { get; }
        public AsyncRelayCommand RegisterPrinterInfoCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand PrinterSelectedCommand { get; }
        public RelayCommand LogoutCommand { get; }

        #endregion

        #region Events

        /// <summary>
        /// 창을 닫아달라는 요청 이벤트
        /// </summary>
        public event EventHandler? RequestClose;

        /// <summary>
        /// 프린터 정보 등록 창을 열어달라는 요청 이벤트
        /// </summary>
        public event Func<PrinterInfo, Task<PrinterInfoRegistrationResult>>? RequestPrinterInfoRegistration;

        /// <summary>
        /// IP 주소 입력 필드에 포커스를 요청하는 이벤트
        /// </summary>
        public event EventHandler? RequestFocusIpAddress;

        /// <summary>
        /// 메시지 박스를 표시해달라는 요청 이벤트
        /// </summary>
        public event Func<string, string, string[], MessageBoxImage, Task<MessageBoxResult>>? RequestMessageBox;

        /// <summary>
        /// 프린터 선택 창을 표시해달라는 요청 이벤트
        /// </summary>
        public event Func<ObservableCollection<BRIRETO.Models.PrintersBySerialItem>, string, string, Task<PrinterSelectionResult>>? RequestPrinterSelection;

        /// <summary>
        /// 위치 선택 창을 표시해달라는 요청 이벤트
        /// </summary>
        public event Func<PrinterInfo, int, string, bool, Task<LocationRegistrationResult>>? RequestLocationSelection;

        /// <summary>
        /// 로그인을 요청하고 회원 ID를 돌려받는 이벤트
        /// </summary>
        public event Func<Task<int?>>? RequestLogin;

        #endregion

        /// <summary>
        /// Only apiService is required. The storage and counter services are resolved from the App
        /// service provider when present, and otherwise constructed directly.
        /// </summary>
        public AddPrinterWindowViewModel(IApiService apiService, MainWindowViewModel? mainViewModel = null, ILocalStorageService? storageService = null)
        {
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _mainViewModel = mainViewModel;
            // Resolution order: explicit argument, then the DI container, then a new
            // LocalStorageService.
            _storageService = storageService ?? App.GetServiceProvider()?.GetService<ILocalStorageService>() ?? new LocalStorageService();
            _counterCollectionService = App.GetServiceProvider()?.GetService<ICounterCollectionService>() ?? new CounterCollectionService();

            // Initialize services
            _snmpScanner = new SnmpPrinterScanner();
            // The scanner, manual search and toner reader are always created here and never
            // injected.
            _manualPrinterSearchService = new ManualPrinterSearchService();
            _tonerReader = new SnmpTonerReader();

            // Initialize commands
            LoginCommand = new AsyncRelayCommand(LoginAsync, CanLogin);
            // Commands must exist before CheckExistingSession runs, because ApplyLoginResult and
            // UpdateButtonStates touch state the commands depend on.
            ScanCommand = new AsyncRelayCommand(ScanAsync);
            FullScanCommand = new AsyncRelayCommand(FullScanAsync);
            AddSelectedCommand = new AsyncRelayCommand(AddSelectedAsync, CanAddSelected);
            RegisterPrinterInfoCommand = new AsyncRelayCommand(RegisterPrinterInfoAsync, CanRegisterPrinterInfo);
            CancelCommand = new RelayCommand(Cancel);
            PrinterSelectedCommand = new RelayCommand(OnPrinterSelected);
            LogoutCommand = new RelayCommand(Logout);

            // Initialize computer name and IP address
            InitializeComputerName();
            // The focus request raised inside InitializeIpAddress reaches no handler here, because
            // nothing can subscribe before the constructor returns; the null-conditional invoke
            // makes that harmless.
            InitializeIpAddress();

            // Subscribe to printer selection changes
            FoundPrinters.CollectionChanged += (s, e) => UpdateButtonStates();

            // Check for existing session
            CheckExistingSession();
        }

        #region Session Management

        /// <summary>
        /// Restores a saved login only when the session has a MemberId. It extends the session
        /// before applying it, so the remaining minutes shown reflect the extension. Any exception
        /// leaves the login form visible for a manual sign-in.
        /// </summary>
        private void CheckExistingSession()
        {
            try
            {
                var savedResponse = SessionManager.Instance.GetSessionAsLoginResponse();
                if (savedResponse != null && savedResponse.MemberId.HasValue)
                {
                    SessionManager.Instance.ExtendSession();
                    // Passing isFromSession true makes a full printer quota show as a red error
                    // instead of an orange notice.
                    ApplyLoginResult(savedResponse, isFromSession: true);
                    ShowSuccess($"저장된 세션을 사용합니다 (남은 시간: {SessionManager.Instance.GetCurrentSession()?.RemainingMinutes()}분)");
                    UpdateButtonStates();
                }
            }
            catch (Exception)
            {
                // Session restore failed silently, user will login manually
            }
        }

        #endregion

        #region Initialization Methods

        /// <summary>
        /// Falls back to an empty string if the machine name cannot be read; later code replaces an
        /// empty name with Environment.MachineName again when it stamps printers.
        /// </summary>
        private void InitializeComputerName()
        {
            try
            {
                ComputerName = Environment.MachineName;
            }
            catch
            {
                ComputerName = string.Empty;
            }
        }

        private void InitializeIpAddress()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                                ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);

                foreach (var ni in networkInterfaces)
                {
                    var ipProperties = ni.GetIPProperties();
                    foreach (var ua in ipProperties.UnicastAddresses.Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        var ipStr = ua.Address.ToString();

                        // Skips loopback and link-local (169.254.x.x) addresses, because they do
                        // not identify the printer subnet.
                        if (!ipStr.StartsWith("127.") && !ipStr.StartsWith("169.254."))
                        {
                            var parts = ipStr.Split('.');
                            if (parts.Length == 4)
                            {
                                // Keeps the trailing dot so the user only appends the last octet.
                                IpAddress = parts[0] + "." + parts[1] + "." + parts[2] + ".";
                                RequestFocusIpAddress?.Invoke(this, EventArgs.Empty);
                                return;
                            }
                        }
                    }
                }

                // Used when no interface qualifies and also when enumerating interfaces throws.
                IpAddress = "192.168.1.";
                RequestFocusIpAddress?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                IpAddress = "192.168.1.";
                RequestFocusIpAddress?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Login Methods

        /// <summary>
        /// The login button needs both fields to be non-blank; the Email and Password setters
        /// refresh this predicate.
        /// </summary>
        private bool CanLogin()
        {
            return !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password);
        }

        /// <summary>
        /// Validates the input, calls the API and, on success with an active subscription, saves
        /// the session before switching the UI. Failures and exceptions only set ErrorMessage and
        /// leave the form showing.
        /// </summary>
        private async Task LoginAsync()
        {
            ClearError();
            // The email is trimmed but the password is passed as typed, so spaces inside a
            // password are kept.
            var email = Email.Trim();
            var password = Password;

            if (string.IsNullOrEmpty(email))
            {
                ShowError("이메일을 입력해주세요.");
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError("비밀번호를 입력해주세요.");
                return;
            }

            try
            {
                var response = await _apiService.LoginAsync(email, password);

                // Success alone is not enough; a response without MemberId is treated as a failed
                // login.
                if (response.Success && response.MemberId.HasValue)
                {
                    // An expired subscription returns before SaveSession and ApplyLoginResult, so
                    // nothing is stored and LoginSuccessful stays false.
                    if (!response.IsSubscriptionActive)
                    {
                        ShowError($"구독 기간이 만료되었습니다.\n\n" +
                            $"계정: {response.MemberName} ({response.Email})\n\n" +
                            $"프린터 등록 및 카운터 수집을 이용하시려면 구독을 갱신해주세요.\n" +
                            $"문의: 관리자에게 연락하세요.");
                        return;
                    }

                    // The session is saved before ApplyLoginResult so that a later window can
                    // restore this login through CheckExistingSession.
                    SessionManager.Instance.SaveSession(response);
                    ApplyLoginResult(response, isFromSession: false);
                    ShowSuccess($"로그인되었습니다, {MemberName}님!");
                    UpdateButtonStates();
                }
                else
                {
                    ShowError(response.Message ?? "로그인에 실패했습니다.");
                }
            }
            catch (Exception ex)
            {
                ShowError($"오류: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the member fields and swaps the form for the info panel, then sets the quota
        /// status. For example, 5 of 5 printers gives "등록 한도 도달" in orange after a fresh login, but
        /// red text and an error message when restored from a session.
        /// </summary>
        private void ApplyLoginResult(LoginResponse response, bool isFromSession)
        {
            LoginSuccessful = true;
            MemberEmail = response.Email;
            MemberId = response.MemberId;
            MemberName = response.MemberName;
            Token = response.Token;
            CurrentPrinterCount = response.CurrentPrinterCount;
            MaxPrinters = response.MaxPrinters;

            IsLoginFormVisible = false;
            IsLoginInfoVisible = true;
            AccountEmailText = $"{MemberName} ({MemberEmail})";
            PrinterCountText = $"{CurrentPrinterCount} / {MaxPrinters} 대";

            // Uses >= so that a count already above the limit is also treated as full.
            if (CurrentPrinterCount >= MaxPrinters)
            {
                StatusText = isFromSession ? "등록 불가" : "등록 한도 도달";
                StatusTextColor = isFromSession ? Brushes.Red : Brushes.Orange;
                if (isFromSession)
                {
                    ShowError($"이미 등록된 프린터 수가 최대({MaxPrinters}대)입니다. 삭제 후 다시 시도해주세요.");
                }
            }
            else
            {
                StatusText = "정상";
                StatusTextColor = Brushes.Green;
            }
        }

        #endregion

        #region Scan Methods

        /// <summary>
        /// Searches exactly one address. IpAddress must hold a complete IPv4 address; text that
        /// IPAddress.Parse rejects throws and ends in the catch block with an error message.
        /// </summary>
        private async Task ScanAsync()
        {
            var ipAddress = IpAddress?.Trim();
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                ShowError("IP 끝자리를 입력해주세요. 예: 192.168.1.100");
                RequestFocusIpAddress?.Invoke(this, EventArgs.Empty);
                return;
            }

            try
            {
                // Clears the old results and disables every action so that a second scan or an add
                // cannot start while this one runs.
                FoundPrinters.Clear();
                IsEmptySearchPanelVisible = false;
                IsScanningPanelVisible = true;
                IsScanEnabled = false;
                IsFullScanEnabled = false;
                IsAddSelectedEnabled = false;
                IsRegisterPrinterInfoEnabled = false;
                ScanProgressValue = 0;
                ScanStatusText = $"{ipAddress} 프린터 검색 중...";

                var address = IPAddress.Parse(ipAddress);

                var manualResult = await _manualPrinterSearchService.ExecuteAsync(address);
                var printer = manualResult.PrinterInfo;

                // A printer is listed only when the search reports Success and returns a
                // PrinterInfo. Any other non-error status shows the "not found" text.
                if (manualResult.Status == OjX.Core.Models.ManualPrinterSearchStatus.Success && printer != null)
                {
                    // Progress here is fixed steps: 50 after discovery, then 100 after counter and
                    // toner collection.
                    ScanProgressValue = 50;
                    ScanStatusText = "정밀 스캔 진행 중...";

                    // Counter collection never throws, so the printer is added even when
                    // collection fails; CollectionSuccess records the outcome.
                    await CollectCounterAndTonerAsync(printer);

                    FoundPrinters.Add(printer);
                    ScanProgressValue = 100;
                    ScanStatusText = $"프린터를 찾았습니다: {printer.Manufacturer} {printer.Model}";
                }
                else if (manualResult.Status == OjX.Core.Models.ManualPrinterSearchStatus.Error)
                {
                    ShowError($"검색 실패: {manualResult.ErrorMessage}");
                    IsEmptySearchPanelVisible = true;
                }
                else
                {
                    IsEmptySearchPanelVisible = true;
                    ScanStatusText = $"{ipAddress}에서 프린터를 찾을 수 없습니다";
                }
            }
            catch (Exception ex)
            {
                ShowError($"검색 실패: {ex.Message}");
                IsEmptySearchPanelVisible = true;
            }
            finally
            {
                // Runs on every path, so the scan buttons always come back and the add buttons
                // follow the current selection.
                IsScanningPanelVisible = false;
                IsScanEnabled = true;
                IsFullScanEnabled = true;
                UpdateButtonStates();
            }
        }

        /// <summary>
        /// Sweeps the network with SNMP v1, then collects counters and toner for up to four
        /// printers at once, adding each one to FoundPrinters as soon as its details are in. The
        /// list order therefore follows completion order, not discovery order.
        /// </summary>
        private async Task FullScanAsync()
        {
            try
            {
                FoundPrinters.Clear();
                IsEmptySearchPanelVisible = false;
                IsScanningPanelVisible = true;
                IsScanEnabled = false;
                IsFullScanEnabled = false;
                IsAddSelectedEnabled = false;
                IsRegisterPrinterInfoEnabled = false;
                ScanProgressValue = 0;

                // Progress<T> captures the synchronization context at creation, so when this runs
                // on the UI thread the scanner's reports update the bound properties on that
                // thread.
                var progress = new Progress<int>(percent => ScanProgressValue = percent);
                var statusProgress = new Progress<string>(status => ScanStatusText = status);

                var discoveredPrinters = await _snmpScanner.ScanPrintersAsync(
                    statusProgress,
                    progress,
                    snmpVersion: VersionCode.V1);

                ScanStatusText = "정밀 스캔 진행 중...";
                var current = 0;
                var total = discoveredPrinters.Count;
                // Allows at most four CollectCounterAndTonerAsync calls in flight; the rest wait
                // in WaitAsync.
                var detailCollectionSemaphore = new SemaphoreSlim(4);

                try
                {
                    await Task.WhenAll(discoveredPrinters.Select(async printer =>
                    {
                        await detailCollectionSemaphore.WaitAsync();

                        try
                        {
                            // Description is rebuilt from manufacturer and model before
                            // collection; Trim drops the stray space when one part is empty.
                            printer.Description = $"{printer.Manufacturer} {printer.Model}".Trim();
                            await CollectCounterAndTonerAsync(printer);

                            // The detail tasks finish concurrently, so the shared counter must be
                            // incremented atomically; completed is the local snapshot used for
                            // this update.
                            var completed = Interlocked.Increment(ref current);

                            // The continuation after collection may resume off the UI thread, so
                            // collection changes are marshalled to the dispatcher. Without an
                            // application dispatcher they are applied directly.
                            if (System.Windows.Application.Current?.Dispatcher != null)
                            {
                                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                                {
                                    FoundPrinters.Add(printer);
                                    // For example, 3 of 8 done gives (int)(0.375 * 100) = 37. The
                                    // total > 0 check avoids a division by zero, though the loop
                                    // body never runs when total is 0.
                                    ScanProgressValue = total > 0 ? (int)((completed / (double)total) * 100) : 100;
                                    ScanStatusText = $"정밀 스캔 진행 중... ({completed}/{total})";
                                });
                            }
                            else
                            {
                                FoundPrinters.Add(printer);
                                ScanProgressValue = total > 0 ? (int)((completed / (double)total) * 100) : 100;
                                ScanStatusText = $"정밀 스캔 진행 중... ({completed}/{total})";
                            }
                        }
                        finally
                        {
                            // Released in finally so that a failed dispatcher call cannot starve
                            // the remaining printers.
                            detailCollectionSemaphore.Release();
                        }
                    }));
                }
                finally
                {
                    // Safe to dispose here because Task.WhenAll has finished every task that held
                    // the semaphore, even when one of them faulted.
                    detailCollectionSemaphore.Dispose();
                }

                if (FoundPrinters.Count == 0)
                {
                    IsEmptySearchPanelVisible = true;
                    ScanStatusText = "프린터를 찾을 수 없습니다";
                }
                else
                {
                    ScanStatusText = $"{FoundPrinters.Count}대의 프린터를 찾았습니다";
                    ScanProgressValue = 100;
                }
            }
            catch (Exception ex)
            {
                ShowError($"검색 실패: {ex.Message}");
                IsEmptySearchPanelVisible = true;
            }
            finally
            {
                IsScanningPanelVisible = false;
                IsScanEnabled = true;
                IsFullScanEnabled = true;
                UpdateButtonStates();
            }
        }

        /// <summary>
        /// Fills the counter and toner fields of one printer. It needs manufacturer and model to
        /// fetch server OID mappings, then builds a Printer from those mappings and reads it
        /// through the counter service. Every failure is recorded on the printer's flags and never
        /// thrown, which the scan loops rely on.
        /// </summary>
        private async Task CollectCounterAndTonerAsync(PrinterInfo printer)
        {
            try
            {
                // Reset first so that an early return for missing manufacturer or model leaves the
                // flag false.
                printer.NeedsInfoRegistrationForAddPrinter = false;

                if (string.IsNullOrEmpty(printer.Manufacturer) || string.IsNullOrEmpty(printer.Model))
                {
                    printer.HasServerMapping = false;
                    printer.CollectionSuccess = false;
                    return;
                }

                var oidLookup = await OidLookupHelper.LookupWithFallbackAsync(_apiService, printer.Manufacturer, printer.Model, "AddPrinterWindow.CollectCounterAndToner");

                // No server mappings means counters cannot be read. The printer is marked as
                // needing info registration, which RegisterPrinterInfoCommand is there to provide.
                if (!OidLookupHelper.HasMappings(oidLookup))
                {
                    printer.HasServerMapping = false;
                    printer.ServerMappingCount = 0;
                    printer.CollectionSuccess = false;
                    printer.NeedsInfoRegistrationForAddPrinter = true;
                    return;
                }

                // HasMappings has already rejected a missing result, so the null-forgiving
                // operator is only for the compiler.
                printer.HasServerMapping = true;
                printer.ServerMappingCount = oidLookup!.OidMappings?.Count ?? 0;
                printer.NeedsInfoRegistrationForAddPrinter = false;

                // Uses the SNMP community "public" and converts the server's mapping and toner
                // DTOs into the local model the counter service reads.
                var serverPrinter = new BRIRETO.Models.Printer
                {
                    IpAddress = printer.IP,
                    Manufacturer = printer.Manufacturer,
                    Model = printer.Model,
                    SerialNumber = printer.SerialNumber,
                    OidMappings = OidLookupHelper.ToLocalMappings(oidLookup.OidMappings ?? Enumerable.Empty<BRIRETO.Models.OidMappingDto>()),
                    Community = "public",
                    CounterFormula = oidLookup.CounterFormula,
                    TonerCalculation = MapTonerCalculationInfo(oidLookup.TonerCalculation)
                };

                // The instance ID comes from local storage for this IP and serial, so registration
                // can later match it with or replace it by the server's ID.
                var localInstanceId = _storageService.GetInstanceId(serverPrinter);
                printer.InstanceId = localInstanceId;

                var counterData = await _counterCollectionService.CollectCountersAsync(serverPrinter);

                if (counterData != null && counterData.IsSuccess)
                {
                    // The counter service reports nullable counts; each present value is widened
                    // to long and a missing one stays null.
                    printer.TotalCounter = counterData.TotalPrintCount;
                    printer.MonoCounter = counterData.BlackPrintCount;
                    printer.ColorCounter = counterData.ColorPrintCount;
                    printer.TonerBlack = counterData.BlackTonerLevel;
                    printer.TonerCyan = counterData.CyanTonerLevel;
                    printer.TonerMagenta = counterData.MagentaTonerLevel;
                    printer.TonerYellow = counterData.YellowTonerLevel;
                    printer.CollectionSuccess = true;
                }
                else
                {
                    printer.CollectionSuccess = false;
                }
            }
            catch (Exception)
            {
                printer.CollectionSuccess = false;
            }
        }

        /// <summary>
        /// Converts the server's toner calculation DTO to the local form. A null DTO yields null,
        /// and a blank method name becomes "Direct" so that the method and its ID always agree.
        /// </summary>
        private static TonerCalculationInfo? MapTonerCalculationInfo(BRIRETO.Models.TonerCalculationDto? tonerCalculationDto)
        {
            if (tonerCalculationDto == null)
            {
                return null;
            }

            var calculationMethod = string.IsNullOrWhiteSpace(tonerCalculationDto.CalculationMethod)
                ? "Direct"
                : tonerCalculationDto.CalculationMethod.Trim();

            return new TonerCalculationInfo
            {
                CalculationMethodId = PrinterDataCalculationEngine.ResolveTonerCalculationMethodId(calculationMethod),
                CalculationMethod = calculationMethod,
                BlackTonerLevelOid = tonerCalculationDto.BlackTonerLevelOid,
                BlackTonerMaxOid = tonerCalculationDto.BlackTonerMaxOid,
                BlackMaxCapacity = tonerCalculationDto.BlackMaxCapacity,
                CyanTonerLevelOid = tonerCalculationDto.CyanTonerLevelOid,
                CyanTonerMaxOid = tonerCalculationDto.CyanTonerMaxOid,
                CyanMaxCapacity = tonerCalculationDto.CyanMaxCapacity,
                MagentaTonerLevelOid = tonerCalculationDto.MagentaTonerLevelOid,
                MagentaTonerMaxOid = tonerCalculationDto.MagentaTonerMaxOid,
                MagentaMaxCapacity = tonerCalculationDto.MagentaMaxCapacity,
                YellowTonerLevelOid = tonerCalculationDto.YellowTonerLevelOid,
                YellowTonerMaxOid = tonerCalculationDto.YellowTonerMaxOid,
                YellowMaxCapacity = tonerCalculationDto.YellowMaxCapacity,
                Notes = tonerCalculationDto.Notes
            };
        }

        /// <summary>
        /// Reads one OID from a printer over SNMP on the standard port 161 with community "public".
        /// Any version string other than "v1" (ignoring case) uses V2. It returns null on a bad IP,
        /// a timeout, an empty result or any exception.
        /// </summary>
        private async Task<string?> GetSnmpValueAsync(string ipAddress, string oid, string snmpVersion)
        {
            try
            {
                if (!System.Net.IPAddress.TryParse(ipAddress, out var ip))
                    return null;

                var endpoint = new System.Net.IPEndPoint(ip, 161);
                var community = new OctetString("public");
                var objectId = new ObjectIdentifier(oid);
                var version = snmpVersion?.ToLower() == "v1" ? VersionCode.V1 : VersionCode.V2;

                // Messenger.Get is synchronous and waits up to 2000 ms, so it runs through
                // Task.Run to keep the caller's thread free.
                return await Task.Run(() =>
                {
                    try
                    {
                        var result = Messenger.Get(
                            version,
                            endpoint,
                            community,
                            new[] { new Variable(objectId) },
                            2000);

                        if (result.Count > 0 && result[0].Data != null)
                        {
                            // Numeric SNMP types are turned into plain decimal strings, and any
                            // other type uses the library's ToString.
                            var data = result[0].Data;
                            if (data is Integer32 int32)
                                return int32.ToInt32().ToString();
                            if (data is Counter32 counter32)
                                return counter32.ToUInt32().ToString();
                            if (data is Gauge32 gauge32)
                                return gauge32.ToUInt32().ToString();
                            if (data is Counter64 counter64)
                                return counter64.ToUInt64().ToString();
                            return data.ToString();
                        }
                    }
                    catch
                    {
                        // Get operation failed silently
                        return null;
                    }

                    return null;
                });
            }
            catch
            {
                // SNMP value reading failed silently
                return null;
            }
        }

        #endregion

        #region Add Selected Methods

        /// <summary>
        /// Mirrors the enabled-state logic in UpdateButtonStates: a login plus at least one checked
        /// printer.
        /// </summary>
        private bool CanAddSelected()
        {
            return LoginSuccessful && FoundPrinters.Any(p => p.IsSelectedForAddPrinter);
        }

        /// <summary>
        /// Processes the checked printers strictly one after another, because each may open awaited
        /// dialogs. Each outcome goes into a summary, which is shown only when more than one
        /// printer was checked.
        /// </summary>
        private async Task AddSelectedAsync()
        {
            var selectedPrinters = FoundPrinters.Where(p => p.IsSelectedForAddPrinter).ToList();

            if (selectedPrinters.Count == 0)
            {
                ShowError("프린터를 선택해주세요.");
                return;
            }

            if (!LoginSuccessful || MemberId == null)
            {
                ShowError("로그인 상태가 만료되었습니다. 다시 로그인해주세요.");
                return;
            }

            // In batch mode the per-printer success dialogs and the window close are skipped, so
            // the loop can go on to the next printer.
            var isBatchMode = selectedPrinters.Count > 1;
            var summary = new BatchProcessingSummary();

            for (var i = 0; i < selectedPrinters.Count; i++)
            {
                var printerToAdd = selectedPrinters[i];
                // Each printer is stamped with the trimmed computer name, or the machine name when
                // the field is blank.
                printerToAdd.ComputerName = string.IsNullOrWhiteSpace(ComputerName) ? Environment.MachineName : ComputerName.Trim();

                ShowSuccess($"프린터 등록 진행 중... ({i + 1}/{selectedPrinters.Count})");

                var result = await ProcessPrinterRegistrationAsync(printerToAdd, isBatchMode);
                UpdateBatchSummary(summary, printerToAdd, result);
            }

            if (isBatchMode)
            {
                await ShowBatchSummaryAsync("프린터 등록 결과", $"선택한 {selectedPrinters.Count}대의 프린터 등록이 완료되었습니다.", summary);
            }
        }

        private bool IsSerialReliable(string serial) => PrinterSerialNumberHelper.IsReliableSerialNumber(serial);
        /// <summary>
        /// Decides how one printer is registered. A reliable serial is searched on the server, and
        /// any matches open the selection dialog, whose choice leads to new, move or install
        /// handling. Otherwise the local instance ID is prepared and the printer goes to the
        /// existing-printer or new-printer path. Exceptions count as Failed.
        /// </summary>
        private async Task<BatchProcessingResult> ProcessPrinterRegistrationAsync(PrinterInfo printerToAdd, bool isBatchMode = false)
        {
            try
            {
                // ShowError sets red, so the blue override must follow it to show this as a
                // progress message.
                ShowError("프린터 확인 중...");
                ErrorMessageColor = Brushes.Blue;

                PrinterSearchResponse? searchResult = null;
                bool foundBySerial = false;

                // An unreliable serial skips the server lookup entirely, so searchResult stays
                // null and the printer is treated as new.
                if (IsSerialReliable(printerToAdd.SerialNumber))
                {
                    if (MemberId.HasValue)
                    {
                        var serialSearchResponse = await _apiService.SearchPrintersBySerialAsync(printerToAdd.SerialNumber, MemberId.Value);

                        // Without a match or without a RequestPrinterSelection handler, the code
                        // falls through and treats the printer as not registered on the server.
                        if (serialSearchResponse.Success && serialSearchResponse.Count >= 1 && RequestPrinterSelection != null)
                        {
                            var selectionResult = await RequestPrinterSelection.Invoke(
                                new ObservableCollection<BRIRETO.Models.PrintersBySerialItem>(serialSearchResponse.Printers),
                                printerToAdd.SerialNumber,
                                printerToAdd.IP);

                            if (selectionResult.Action == BRIRETO.Models.PrinterSelectionAction.New)
                            {
                                return await HandleNewPrinterAsync(printerToAdd, isBatchMode);
                            }
                            else if (selectionResult.SelectedPrinter != null)
                            {
                                var selectedPrinter = selectionResult.SelectedPrinter;
                                // The search result is built from the row the user picked, with
                                // RegisteredByMemberId set to the current member.
                                // HandleExistingPrinterAsync therefore always treats printers from
                                // this path as the member's own.
                                searchResult = new PrinterSearchResponse
                                {
                                    IsRegisteredOnServer = true,
                                    ServerId = selectedPrinter.ServerId,
                                    InstanceId = selectedPrinter.InstanceId,
                                    SerialNumber = selectedPrinter.SerialNumber,
                                    SiteInfo = new SiteInfoDetail
                                    {
                                        SiteId = selectedPrinter.SiteId,
                                        SiteName = selectedPrinter.SiteName ?? string.Empty,
                                        DepartmentId = selectedPrinter.DepartmentId,
                                        DepartmentName = selectedPrinter.DepartmentName ?? string.Empty,
                                        Location = selectedPrinter.Location,
                                        PrinterName = selectedPrinter.Name,
                                        IpAddress = selectedPrinter.IpAddress,
                                        DeployedAt = selectedPrinter.DeployedAt,
                                        RegisteredByMemberId = MemberId
                                    }
                                };
                                foundBySerial = true;

                                // Any other action with a selected row falls through to the
                                // instance-ID sync below and then to HandleExistingPrinterAsync,
                                // with foundBySerial true.
                                if (selectionResult.Action == BRIRETO.Models.PrinterSelectionAction.Move)
                                {
                                    return await HandleMoveActionAsync(printerToAdd, searchResult, isBatchMode);
                                }
                                else if (selectionResult.Action == BRIRETO.Models.PrinterSelectionAction.Install)
                                {
                                    return await HandleInstallActionAsync(printerToAdd, searchResult, isBatchMode);
                                }
                            }
                            else
                            {
                                // A dialog that returns neither New nor a row counts as a user
                                // cancellation.
                                ShowError("프린터 선택이 취소되었습니다.");
                                return BatchProcessingResult.Cancelled;
                            }
                        }
                    }
                }

                if (searchResult == null)
                {
                    searchResult = new PrinterSearchResponse { IsRegisteredOnServer = false };
                }

                // When the server already knows this printer, its instance ID replaces the local
                // one in storage and on the PrinterInfo, and the identity is marked as verified.
                if (searchResult.IsRegisteredOnServer && !string.IsNullOrWhiteSpace(searchResult.InstanceId))
                {
                    var serverInstanceId = searchResult.InstanceId;
                    var tempPrinter = new BRIRETO.Models.Printer
                    {
                        IpAddress = printerToAdd.IP,
                        SerialNumber = printerToAdd.SerialNumber ?? "UNKNOWN"
                    };
                    _storageService.SyncWithServer(tempPrinter, serverInstanceId);
                    printerToAdd.InstanceId = serverInstanceId;
                    printerToAdd.IsServerIdentityVerified = true;
                }
                else
                {
                    // A missing serial is stored as "UNKNOWN". HandleNewPrinterAsync later
                    // replaces this instance ID with a fresh GUID.
                    var tempPrinter = new BRIRETO.Models.Printer
                    {
                        IpAddress = printerToAdd.IP,
                        SerialNumber = printerToAdd.SerialNumber ?? "UNKNOWN"
                    };
                    printerToAdd.InstanceId = _storageService.GetInstanceId(tempPrinter);
                }

                if (searchResult.IsRegisteredOnServer)
                {
                    return await HandleExistingPrinterAsync(printerToAdd, searchResult, foundBySerial, isBatchMode);
                }
                else
                {
                    return await HandleNewPrinterAsync(printerToAdd, isBatchMode);
                }
            }
            catch (Exception ex)
            {
                ShowError($"프린터 확인 중 오류 발생: {ex.Message}");
                return BatchProcessingResult.Failed;
            }
        }

        /// <summary>
        /// Handles a printer the server already has. It builds an info text, with full site details
        /// for the member's own printer or only the registrant for someone else's. The user is then
        /// asked whether to register it as a new printer. Only a Yes result leads to
        /// HandleNewPrinterAsync; any other result, including None when no handler is attached,
        /// returns Cancelled.
        /// </summary>
        private async Task<BatchProcessingResult> HandleExistingPrinterAsync(PrinterInfo printerToAdd, PrinterSearchResponse searchResult, bool foundBySerial, bool isBatchMode)
        {
            var isSameUserPrinter = searchResult.SiteInfo?.RegisteredByMemberId != null &&
                                    searchResult.SiteInfo.RegisteredByMemberId.Value == MemberId;

            var infoText = isSameUserPrinter
                ? (searchResult.SiteInfo != null
                    ? $"\n\n현재 등록 정보:\n- 사이트: {searchResult.SiteInfo.SiteName}\n- 부서: {searchResult.SiteInfo.DepartmentName ?? "없음"}\n- 위치: {searchResult.SiteInfo.Location ?? "없음"}\n- 프린터명: {searchResult.SiteInfo.PrinterName}"
                    : "")
                : (searchResult.SiteInfo?.RegisteredBy != null ? $"\n\n등록자: {searchResult.SiteInfo.RegisteredBy}" : "");

            bool isIpChanged = foundBySerial && searchResult.SiteInfo?.IpAddress != null && searchResult.SiteInfo.IpAddress != printerToAdd.IP;

            if (isSameUserPrinter && isIpChanged)
            {
                infoText += $"\n\n⚠️ IP 주소 변경 감지:\n- 기존 IP: {searchResult.SiteInfo?.IpAddress}\n- 새 IP: {printerToAdd.IP}";
            }

            if (isSameUserPrinter)
            {
                // Both messages offer the same two buttons; only the wording and title change when
                // a move is detected.
                var message = foundBySerial && isIpChanged
                    ? $"🔄 이 프린터(S/N: {printerToAdd.SerialNumber})가 다른 위치에서 발견되었습니다.\n{infoText}\n\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n\n어떻게 처리하시겠습니까?\n\n• [새 프린터]: 같은 시리얼이지만 다른 프린터로 등록\n• [취소]: 설치 취소"
                    : $"이 프린터는 이미 회원님께서 등록한 프린터입니다.\n{infoText}\n\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n\n어떻게 처리하시겠습니까?\n\n• [새 프린터]: 같은 시리얼이지만 다른 프린터로 등록\n• [취소]: 설치 취소";

                var title = (foundBySerial && isIpChanged) ? "프린터 이동 감지" : "프린터 설치 위치 선택";
                var dialogResult = RequestMessageBox != null
                    ? await RequestMessageBox(message, title, new[] { "새 프린터", "취소" }, MessageBoxImage.None)
                    : MessageBoxResult.None;

                if (dialogResult == MessageBoxResult.Yes)
                {
                    return await HandleNewPrinterAsync(printerToAdd, isBatchMode);
                }
                else
                {
                    ShowError("프린터 설치가 취소되었습니다.");
                    return BatchProcessingResult.Cancelled;
                }
            }
            else
            {
                var message = $"⚠️ 이 프린터는 다른 사용자가 등록한 프린터입니다.{infoText}\n\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n\n• [새 프린터 등록]: 내 계정에 새 프린터로 등록\n• [취소]: 등록 취소";

                var dialogResult = RequestMessageBox != null
                    ? await RequestMessageBox(message, "다른 사용자의 프린터", new[] { "새 프린터 등록", "취소" }, MessageBoxImage.None)
                    : MessageBoxResult.None;

                if (dialogResult == MessageBoxResult.Yes)
                {
                    return await HandleNewPrinterAsync(printerToAdd, isBatchMode);
                }
                else
                {
                    ShowError("프린터 등록이 취소되었습니다.");
                    return BatchProcessingResult.Cancelled;
                }
            }
        }

        /// <summary>
        /// Starts a first-time registration with a fresh GUID as instance ID and opens the location
        /// dialog in add mode (last argument false). It returns Failed when no dialog handler or no
        /// MemberId is available, and Cancelled when the dialog does not succeed.
        /// </summary>
        private async Task<BatchProcessingResult> HandleNewPrinterAsync(PrinterInfo printerToAdd, bool isBatchMode)
        {
            printerToAdd.InstanceId = Guid.NewGuid().ToString();
            ShowSuccess("새로운 프린터입니다. 설치 위치를 입력해주세요.");

            if (RequestLocationSelection != null)
            {
                if (MemberId.HasValue)
                {
                    var locationResult = await RequestLocationSelection(printerToAdd, MemberId.Value, ComputerName, false);

                    if (locationResult.Success)
                    {
                        // RegisteredPrinterId is a non-nullable int, so OnPrinterRegistered always
                        // receives a server id here and always notifies the main view model when
                        // one is present.
                        OnPrinterRegistered(printerToAdd, locationResult.RegisteredPrinterId, printerToAdd.SiteId);

                        if (!isBatchMode)
                        {
                            var successMessage = $"✓ 프린터가 성공적으로 등록되었습니다!\n\nIP 주소: {printerToAdd.IP}\n제조사: {printerToAdd.Manufacturer}\n모델: {printerToAdd.Model}\n";
                            if (!string.IsNullOrEmpty(printerToAdd.SerialNumber))
                                successMessage += $"시리얼: {printerToAdd.SerialNumber}\n";
                            if (printerToAdd.ServerId.HasValue)
                                successMessage += $"서버 ID: {printerToAdd.ServerId.Value}\n";
                            successMessage += $"\n현재 등록된 프린터: {CurrentPrinterCount} / {MaxPrinters} 대";

                            // With no message-box handler, a completed OK task is awaited instead,
                            // so the window still closes.
                            await (RequestMessageBox?.Invoke(successMessage, "프린터 등록 성공", new[] { "확인" }, MessageBoxImage.Information) ?? Task.FromResult(MessageBoxResult.OK));
                            RequestClose?.Invoke(this, EventArgs.Empty);
                        }
                        return BatchProcessingResult.Success;
                    }
                    else
                    {
                        ShowError("프린터 등록이 취소되었거나 실패했습니다.");
                        return BatchProcessingResult.Cancelled;
                    }
                }
            }
            return BatchProcessingResult.Failed;
        }

        /// <summary>
        /// A move needs the server id of the chosen record and returns Failed without it. The
        /// record's current printer name is copied first so the location dialog can start from it.
        /// </summary>
        private async Task<BatchProcessingResult> HandleMoveActionAsync(PrinterInfo printerToAdd, PrinterSearchResponse searchResult, bool isBatchMode)
        {
            if (searchResult.ServerId.HasValue)
            {
                if (!string.IsNullOrWhiteSpace(searchResult.SiteInfo?.PrinterName))
                {
                    printerToAdd.Name = searchResult.SiteInfo.PrinterName;
                }

                return await RelocatePrinterAsync(printerToAdd, searchResult.ServerId.Value, isBatchMode);
            }
            return BatchProcessingResult.Failed;
        }

        /// <summary>
        /// Install makes no server call: it records the server and site ids taken from the chosen
        /// record, notifies the main view model and, outside batch mode, confirms and closes.
        /// </summary>
        private async Task<BatchProcessingResult> HandleInstallActionAsync(PrinterInfo printerToAdd, PrinterSearchResponse searchResult, bool isBatchMode)
        {
            OnPrinterRegistered(printerToAdd, searchResult.ServerId, searchResult.SiteInfo?.SiteId);

            if (!isBatchMode)
            {
                var successMessage = $"✓ 프린터가 목록에 추가되었습니다!\n\n" +
                    $"프린터: {printerToAdd.Manufacturer} {printerToAdd.Model}\n" +
                    $"IP 주소: {printerToAdd.IP}\n" +
                    $"\n현재 위치: {searchResult.SiteInfo?.SiteName ?? "알 수 없음"}\n" +
                    $"부서: {searchResult.SiteInfo?.DepartmentName ?? "없음"}\n" +
                    $"\n이 프린터의 카운터 데이터는 자동으로 수집됩니다.";

                await (RequestMessageBox?.Invoke(successMessage, "프린터 추가 완료", new[] { "확인" }, MessageBoxImage.Information) ?? Task.FromResult(MessageBoxResult.OK));
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            return BatchProcessingResult.Success;
        }

        /// <summary>
        /// Moves an existing server record to a new site, department or location picked in the
        /// location dialog (opened in move mode with true). It then applies the server's response
        /// to the PrinterInfo. If no member id is known, it first asks the view to log in through
        /// RequestLogin.
        /// </summary>
        private async Task<BatchProcessingResult> RelocatePrinterAsync(PrinterInfo printerToAdd, int serverId, bool isBatchMode)
        {
            var activeMemberId = MemberId;
            if (!activeMemberId.HasValue && RequestLogin != null)
            {
                activeMemberId = await RequestLogin();
            }

            if (!activeMemberId.HasValue)
            {
                ShowError("로그인이 필요합니다.");
                return BatchProcessingResult.Failed;
            }

            if (RequestLocationSelection != null)
            {
                var locationResult = await RequestLocationSelection(printerToAdd, activeMemberId.Value, ComputerName, true);

                if (locationResult.Success)
                {
                    // The new IP is always the address where the printer was scanned, and MovedBy
                    // records this computer's name.
                    var relocateRequest = new RelocatePrinterRequest
                    {
                        NewSiteId = locationResult.SelectedSiteId,
                        NewDepartmentId = locationResult.SelectedDepartmentId,
                        NewName = locationResult.SelectedPrinterName,
                        NewLocation = locationResult.SelectedLocation,
                        NewIpAddress = printerToAdd.IP,
                        Reason = "프린터 이동/부서 변경",
                        MovedBy = ComputerName
                    };

                    ShowError("프린터 이동 중...");
                    ErrorMessageColor = Brushes.Blue;

                    var relocateResult = await _apiService.RelocatePrinterAsync(serverId, relocateRequest);

                    if (relocateResult.Success)
                    {
                        // The server either updates the record in place (IsUpdate with Printer) or
                        // returns a new record in NewPrinter. Only the new record carries an
                        // instance ID, and a blank one leaves the identity unverified.
                        if (relocateResult.IsUpdate && relocateResult.Printer != null)
                        {
                            printerToAdd.SiteId = relocateResult.Printer.SiteId;
                            printerToAdd.DepartmentId = relocateResult.Printer.DepartmentId;
                            printerToAdd.Location = relocateResult.Printer.Location;
                            if (!string.IsNullOrEmpty(relocateResult.Printer.Name))
                                printerToAdd.Name = relocateResult.Printer.Name;

                            OnPrinterRegistered(printerToAdd, relocateResult.Printer.Id, relocateResult.Printer.SiteId);
                        }
                        else if (relocateResult.NewPrinter != null)
                        {
                            printerToAdd.InstanceId = relocateResult.NewPrinter.InstanceId;
                            printerToAdd.IsServerIdentityVerified = !string.IsNullOrWhiteSpace(relocateResult.NewPrinter.InstanceId);
                            printerToAdd.SiteId = relocateResult.NewPrinter.SiteId;
                            printerToAdd.DepartmentId = relocateResult.NewPrinter.DepartmentId;
                            printerToAdd.Location = relocateResult.NewPrinter.Location;
                            if (!string.IsNullOrEmpty(relocateResult.NewPrinter.Name))
                                printerToAdd.Name = relocateResult.NewPrinter.Name;

                            OnPrinterRegistered(printerToAdd, relocateResult.NewPrinter.Id, relocateResult.NewPrinter.SiteId);
                        }

                        // A success with neither record still returns Success but skips
                        // OnPrinterRegistered, so SelectedPrinter and PrinterRegistered stay
                        // unchanged.
                        if (!isBatchMode)
                        {
                            var successMessage = $"✓ 프린터가 새 위치로 이동되었습니다!\n\nIP 주소: {printerToAdd.IP}\n시리얼: {printerToAdd.SerialNumber}\n제조사: {printerToAdd.Manufacturer}\n모델: {printerToAdd.Model}\n\n{relocateResult.Message}";

                            await (RequestMessageBox?.Invoke(successMessage, "프린터 이동 완료", new[] { "확인" }, MessageBoxImage.Information) ?? Task.FromResult(MessageBoxResult.OK));
                            RequestClose?.Invoke(this, EventArgs.Empty);
                        }
                        return BatchProcessingResult.Success;
                    }
                    else
                    {
                        ShowError($"프린터 이동 실패: {relocateResult.Message}");
                        return BatchProcessingResult.Failed;
                    }
                }
            }

            // Reached when no location handler is attached or the user leaves the dialog without
            // success.
            return BatchProcessingResult.Cancelled;
        }

        #endregion

        #region Register Printer Info Methods

        /// <summary>
        /// Uses the same gate as adding: a login plus at least one checked printer.
        /// </summary>
        private bool CanRegisterPrinterInfo()
        {
            return LoginSuccessful && FoundPrinters.Any(p => p.IsSelectedForAddPrinter);
        }

        /// <summary>
        /// Opens the printer info registration window once per checked printer, in order. The
        /// method does not check the login itself; CanRegisterPrinterInfo and the button binding
        /// gate that. The summary dialog appears only for more than one printer.
        /// </summary>
        private async Task RegisterPrinterInfoAsync()
        {
            var selectedPrinters = FoundPrinters.Where(p => p.IsSelectedForAddPrinter).ToList();

            if (selectedPrinters.Count == 0)
            {
                ShowError("프린터를 선택해주세요.");
                return;
            }

            if (RequestPrinterInfoRegistration == null)
            {
                ShowError("프린터 정보 등록 창을 열 수 없습니다.");
                return;
            }

            var isBatchMode = selectedPrinters.Count > 1;
            var summary = new BatchProcessingSummary();

            for (var i = 0; i < selectedPrinters.Count; i++)
            {
                var selectedPrinter = selectedPrinters[i];

                ShowSuccess($"정보 등록 진행 중... ({i + 1}/{selectedPrinters.Count})");

                try
                {
                    var result = await RequestPrinterInfoRegistration(selectedPrinter);

                    // Success takes priority over Cancelled; a result with neither flag counts as
                    // Failed.
                    var batchResult = result.Success ? BatchProcessingResult.Success
                        : result.Cancelled ? BatchProcessingResult.Cancelled
                        : BatchProcessingResult.Failed;

                    UpdateBatchSummary(summary, selectedPrinter, batchResult);
                }
                catch (Exception)
                {
                    UpdateBatchSummary(summary, selectedPrinter, BatchProcessingResult.Failed);
                }
            }

            if (isBatchMode)
            {
                await ShowBatchSummaryAsync("프린터 정보 등록 결과", $"선택한 {selectedPrinters.Count}대의 프린터 정보 등록이 완료되었습니다.", summary);
            }
        }

        #endregion

        #region Batch Helper Methods

        private enum BatchProcessingResult { Success, Failed, Cancelled }

        /// <summary>
        /// Totals for one batch run; only failed printers are listed by name.
        /// </summary>
        private sealed class BatchProcessingSummary
        {
            public int SuccessCount { get; set; }
            public int FailedCount { get; set; }
            public int CancelledCount { get; set; }
            public List<string> FailedPrinters { get; } = new();
        }

        private void UpdateBatchSummary(BatchProcessingSummary summary, PrinterInfo printer, BatchProcessingResult result)
        {
            switch (result)
            {
                case BatchProcessingResult.Success:
                    summary.SuccessCount++;
                    break;
                case BatchProcessingResult.Cancelled:
                    summary.CancelledCount++;
                    break;
                // Covers Failed, the only other value, so every failure is both counted and named.
                default:
                    summary.FailedCount++;
                    summary.FailedPrinters.Add(FormatPrinterLabel(printer));
                    break;
            }
        }

        private async Task ShowBatchSummaryAsync(string title, string description, BatchProcessingSummary summary)
        {
            var failedSection = summary.FailedPrinters.Count > 0
                ? "\n실패 프린터:\n" + string.Join("\n", summary.FailedPrinters.Select(p => $"• {p}"))
                : string.Empty;

            var message = $"{description}\n\n성공: {summary.SuccessCount}대\n실패: {summary.FailedCount}대\n취소: {summary.CancelledCount}대{failedSection}";
            await (RequestMessageBox?.Invoke(message, title, new[] { "확인" }, MessageBoxImage.Information) ?? Task.FromResult(MessageBoxResult.OK));
        }

        /// <summary>
        /// A null manufacturer or model shows as "Unknown", so the label always includes the IP.
        /// </summary>
        private static string FormatPrinterLabel(PrinterInfo printer)
        {
            return $"{printer.Manufacturer ?? "Unknown"} {printer.Model ?? "Unknown"} ({printer.IP})";
        }

        #endregion

        /// <summary>
        /// Public so that other flows can report a registration. It stamps the server id, site id
        /// and computer name on the printer, forwards it to the main view model only when a server
        /// id is present, and then records it as the window's result. Exceptions are swallowed, so
        /// callers continue as if it succeeded.
        /// </summary>
        public void OnPrinterRegistered(PrinterInfo printer, int? serverId, int? siteId)
        {
            try
            {
                printer.ServerId = serverId;
                printer.SiteId = siteId;
                printer.ComputerName = string.IsNullOrWhiteSpace(ComputerName) ? Environment.MachineName : ComputerName.Trim();

                if (_mainViewModel != null && serverId.HasValue)
                {
                    _mainViewModel.OnPrinterRegistered(printer, serverId.Value, siteId);
                }

                PrinterRegistered = true;
                SelectedPrinter = printer;
            }
            catch (Exception)
            {
                // Printer registration notification failed silently
            }
        }

        /// <summary>
        /// Filled by the view's printer selection dialog; a null SelectedPrinter with a non-New
        /// action is treated as a cancellation.
        /// </summary>
        public class PrinterSelectionResult
        {
            public BRIRETO.Models.PrinterSelectionAction Action { get; set; }
            public BRIRETO.Models.PrintersBySerialItem? SelectedPrinter { get; set; }
        }

        /// <summary>
        /// Filled by the location dialog. Add mode reads Success and RegisteredPrinterId; move mode
        /// reads the selected site, department, name and location.
        /// </summary>
        public class LocationRegistrationResult
        {
            public bool Success { get; set; }
            public int RegisteredPrinterId { get; set; }
            public int SelectedSiteId { get; set; }
            public int? SelectedDepartmentId { get; set; }
            public string? SelectedPrinterName { get; set; }
            public string? SelectedLocation { get; set; }
        }

        /// <summary>
        /// Success and Cancelled are read in that order, so Success wins if both are set.
        /// </summary>
        public class PrinterInfoRegistrationResult
        {
            public bool Success { get; set; }
            public bool Cancelled { get; set; }
        }

        /// <summary>
        /// Only asks the view to close; no session or printer state is changed.
        /// </summary>
        private void Cancel()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        // Public methods for ViewModel to interact with UI
        public void ShowError(string message)
        {
            // Also used for progress text, with callers recoloring it blue right after.
            ErrorMessage = message;
            ErrorMessageColor = Brushes.Red;
        }

        /// <summary>
        /// Shares the ErrorMessage field with errors, so a success message replaces any error
        /// shown.
        /// </summary>
        public void ShowSuccess(string message)
        {
            ErrorMessage = message;
            ErrorMessageColor = Brushes.Green;
        }

        /// <summary>
        /// Leaves ErrorMessageColor unchanged; it is set again by the next ShowError or
        /// ShowSuccess.
        /// </summary>
        public void ClearError()
        {
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Clears the stored session and the typed credentials, resets LoginSuccessful and the
        /// status text, swaps the account summary back for the login form and disables the add
        /// buttons. The other member fields keep their values.
        /// </summary>
        private void Logout()
        {
            // 세션 클리어
            SessionManager.Instance.ClearSession();

            // 로그아웃 상태로 변경
            LoginSuccessful = false;

            // 로그인 폼 초기화
            Email = string.Empty;
            Password = string.Empty;
            ErrorMessage = string.Empty;

            // 상태 텍스트 초기화
            StatusText = string.Empty;

            // 버튼 상태 업데이트
            OnPropertyChanged(nameof(LoginSuccessful));
            // LoginSuccessful has a private auto-setter that raises nothing, so its change must be
            // announced by hand. The login form and the account summary swap back.
            IsLoginFormVisible = true;
            IsLoginInfoVisible = false;
            UpdateButtonStates();

            // 로그인 버튼 상태 업데이트
            LoginCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Bound to the per-row checkbox, because flipping an item's selection raises no
        /// CollectionChanged.
        /// </summary>
        private void OnPrinterSelected()
        {
            // When printer selection changes, update button states
            UpdateButtonStates();
        }

        /// <summary>
        /// Recomputes the add and info-registration enabled flags and the add button's label from
        /// the checked printers. For example, three checked gives "3대 추가/이동", while one or none
        /// keeps the default text. Both flags also require LoginSuccessful.
        /// </summary>
        private void UpdateButtonStates()
        {
            var hasSelectedPrinters = FoundPrinters.Any(p => p.IsSelectedForAddPrinter);
            IsAddSelectedEnabled = LoginSuccessful && hasSelectedPrinters;
            IsRegisterPrinterInfoEnabled = LoginSuccessful && hasSelectedPrinters;

            // Update AddSelected button text
            if (hasSelectedPrinters)
            {
                var selectedCount = FoundPrinters.Count(p => p.IsSelectedForAddPrinter);
                AddSelectedButtonText = selectedCount == 1 ? "프린터추가/이동" : $"{selectedCount}대 추가/이동";
            }
            else
            {
                AddSelectedButtonText = "프린터추가/이동";
            }
        }
    }
}
