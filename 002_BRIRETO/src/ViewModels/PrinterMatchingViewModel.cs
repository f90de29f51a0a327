/*
 * Drives a printer registration dialog. One command opens a modal web capture window, and the
 * first page that window loads starts SNMP OID collection in the background. A second command
 * submits both results once each has succeeded. The OID and web-capture in-progress flags combine
 * into IsDataCollectionInProgress, which gates the start command. The completion and failure flags
 * feed CanSubmitToServer, which gates the submit command. OID status text is animated by a
 * DispatcherTimer whose step, count and base text are shared between the progress callback and the
 * tick handler.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using BRIRETO.Infrastructure;
using BRIRETO.Models;
using BRIRETO.Services;
using BRIRETO.Views;
using OjX.Core.Models;
using OjX.Core.Services;
using System.Windows.Threading;

namespace BRIRETO.ViewModels
{
    /// <summary>
    /// 프린터 OID 매칭을 위한 ViewModel
    /// 웹 캡처 → OID 수집 → 서버 제출
    /// </summary>
    public class PrinterMatchingViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the IP and manufacturer used for SNMP collection; it is also handed to the web
        /// capture window.
        /// </summary>
        private readonly PrinterInfo _printerInfo;
        private readonly IApiService _apiService;
        private readonly PrinterScanService _scanService;

        // OID 수집 상태 관리
        private bool _oidCollectionStarted;
        /// <summary>
        /// Holds the running collection task, which is started without being awaited so the modal
        /// capture window stays responsive.
        /// </summary>
        private Task? _oidCollectionTask;

        // OID 수집 진행 애니메이션
        private readonly DispatcherTimer _oidStatusAnimationTimer;
        /// <summary>
        /// Dot phase of the animation, cycling 0, 1, 2 on each timer tick and reset to 0 whenever
        /// the animation stops or restarts.
        /// </summary>
        private int _oidStatusAnimationStep;
        /// <summary>
        /// Optional count shown with the animated text; null means the last parsed progress message
        /// carried no count.
        /// </summary>
        private int? _oidStatusAnimationCount;
        private string _oidStatusAnimationBaseText = "OID 수집중";

        // 프린터 정보
        public string PrinterManufacturer { get; }
        public string PrinterModel { get; }
        public string PrinterIpAddress { get; }
        public string PrinterSerialNumber { get; }
        public string CurrentCounterDisplay { get; }
        public string CurrentTonerDisplay { get; }

        // 데이터 수집 상태
        private bool _isDataCollectionInProgress;
        private bool _isOidCollectionInProgress;
        private bool _isWebCaptureInProgress;
        public bool IsDataCollectionInProgress
        {
            get => _isDataCollectionInProgress;
            set
            {
                // Re-evaluates the start command only on a real change, so the button is disabled
                // for as long as either the OID or the web-capture part is running.
                if (SetProperty(ref _isDataCollectionInProgress, value))
                    StartDataCollectionCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsOidCollectionInProgress
        {
            get => _isOidCollectionInProgress;
            set
            {
                // Each change recomputes the combined flag from both parts, so the start command
                // re-enables only when both have finished.
                if (SetProperty(ref _isOidCollectionInProgress, value))
                    UpdateDataCollectionProgressState();
            }
        }

        public bool IsWebCaptureInProgress
        {
            get => _isWebCaptureInProgress;
            set
            {
                if (SetProperty(ref _isWebCaptureInProgress, value))
                    UpdateDataCollectionProgressState();
            }
        }

        // OID 수집 상태
        private string _oidCollectionStatus = "대기 중...";
        public string OidCollectionStatus
        {
            get => _oidCollectionStatus;
            set => SetProperty(ref _oidCollectionStatus, value);
        }

        private string _oidCollectionStatusIcon = "⏳";
        public string OidCollectionStatusIcon
        {
            get => _oidCollectionStatusIcon;
            set => SetProperty(ref _oidCollectionStatusIcon, value);
        }

        private bool _isOidCollectionComplete;
        public bool IsOidCollectionComplete
        {
            get => _isOidCollectionComplete;
            set
            {
                // Completion and failure both feed CanSubmitToServer, so any change to either must
                // re-evaluate the submit button.
                if (SetProperty(ref _isOidCollectionComplete, value))
                    UpdateCanSubmit();
            }
        }

        private bool _isOidCollectionFailed;
        public bool IsOidCollectionFailed
        {
            get => _isOidCollectionFailed;
            set
            {
                if (SetProperty(ref _isOidCollectionFailed, value))
                    UpdateCanSubmit();
            }
        }

        // 에러 메시지 (사용자 피드백용)
        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        private bool _hasError;
        public bool HasError
        {
            get => _hasError;
            set => SetProperty(ref _hasError, value);
        }

        // 웹 캡처 상태
        private string _webCaptureStatus = "대기 중...";
        public string WebCaptureStatus
        {
            get => _webCaptureStatus;
            set => SetProperty(ref _webCaptureStatus, value);
        }

        private string _webCaptureStatusIcon = "⏳";
        public string WebCaptureStatusIcon
        {
            get => _webCaptureStatusIcon;
            set => SetProperty(ref _webCaptureStatusIcon, value);
        }

        private bool _isWebCaptureComplete;
        public bool IsWebCaptureComplete
        {
            get => _isWebCaptureComplete;
            set
            {
                if (SetProperty(ref _isWebCaptureComplete, value))
                    UpdateCanSubmit();
            }
        }

        // 제출 가능 상태
        private bool _canSubmitToServer;
        public bool CanSubmitToServer
        {
            get => _canSubmitToServer;
            set => SetProperty(ref _canSubmitToServer, value);
        }

        // 수집된 데이터
        private List<CollectedValue> _collectedOidData = new();
        private List<PageCaptureInfo> _collectedWebCaptures = new();

        // Commands
        public AsyncRelayCommand StartDataCollectionCommand { get; }
        public AsyncRelayCommand SubmitToServerCommand { get; }
        public RelayCommand CancelCommand { get; }

        // Events
        public event EventHandler? RequestClose;
        public bool SubmitSucceeded { get; private set; }

        public PrinterMatchingViewModel(PrinterInfo printerInfo, IApiService apiService)
        {
            // Both dependencies are required up front because collection and submission use them
            // without further null checks.
            _printerInfo = printerInfo ?? throw new ArgumentNullException(nameof(printerInfo));
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _scanService = new PrinterScanService();

            // 프린터 정보 복사
            PrinterManufacturer = printerInfo.Manufacturer ?? "Unknown";
            PrinterModel = printerInfo.Model ?? "Unknown";
            PrinterIpAddress = printerInfo.IP;
            PrinterSerialNumber = printerInfo.SerialNumber ?? "-";
            CurrentCounterDisplay = printerInfo.CounterDisplayText;
            CurrentTonerDisplay = printerInfo.TonerDisplayText;

            // Commands
            StartDataCollectionCommand = new AsyncRelayCommand(
                StartDataCollectionAsync,
                () => !IsDataCollectionInProgress);

            // Enabled only through CanSubmitToServer, which UpdateCanSubmit keeps in sync and
            // re-raises.
            SubmitToServerCommand = new AsyncRelayCommand(
                SubmitToServerAsync,
                () => CanSubmitToServer);

            CancelCommand = new RelayCommand(Cancel);

            // At 650 ms per tick the dots complete a full cycle in about two seconds. For example,
            // step 2 becomes (2 + 1) % 3 = 0 on the next tick.
            _oidStatusAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
            _oidStatusAnimationTimer.Tick += (_, _) =>
            {
                _oidStatusAnimationStep = (_oidStatusAnimationStep + 1) % 3;
                RefreshAnimatedOidCollectionStatus();
            };
        }

        /// <summary>
        /// 데이터 수집 시작 (OID + 웹 캡처)
        /// </summary>
        private async Task StartDataCollectionAsync()
        {
            try
            {
                // Resets every flag from a previous run so that a repeated start cannot submit
                // stale completion states. Setting the OID flag here recomputes the combined flag,
                // and the web-capture flag set right after keeps it true.
                IsDataCollectionInProgress = true;
                IsOidCollectionInProgress = false;
                IsWebCaptureInProgress = true;
                IsOidCollectionComplete = false;
                IsOidCollectionFailed = false;
                IsWebCaptureComplete = false;
                SubmitSucceeded = false;

                // OID 수집 초기화
                _oidCollectionStarted = false;
                _oidCollectionTask = null;
                StopOidStatusAnimation();
                OidCollectionStatus = "OID 대기 중...";
                OidCollectionStatusIcon = "⏳";

                // PrinterWebCaptureWindow 표시 (사용자가 직접 검색 및 캡처)
                WebCaptureStatus = "웹 페이지 로딩 중...";
                WebCaptureStatusIcon = "🔄";

                // 에러 상태 초기화
                HasError = false;
                ErrorMessage = string.Empty;

                // 웹 캡처 창 열기
                OpenWebCaptureWindow();

                // OID 수집은 첫 페이지 로드가 끝나는 시점에 시작한다.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                IsWebCaptureInProgress = false;
                IsOidCollectionInProgress = false;
                MessageBox.Show(
                    $"데이터 수집 중 오류가 발생했습니다:\n{ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// SNMP를 통한 프린터 데이터 수집 (비동기)
        /// </summary>
        private async Task CollectSnmpDataAsync()
        {
            try
            {
                // Status is reset at the start so a retry clears the failure text and error banner
                // left by an earlier attempt.
                OidCollectionStatus = "OID 수집 시작...";
                OidCollectionStatusIcon = "🔄";
                IsOidCollectionInProgress = true;
                IsOidCollectionFailed = false;
                HasError = false;
                ErrorMessage = string.Empty;

                // OID 수집 진행
                var statusProgress = new Progress<string>(status =>
                {
                    UpdateAnimatedOidCollectionStatus(status);
                });

                var percentProgress = new Progress<int>(percent =>
                {
                    // Progress bar는 없으므로 무시
                });

                // Runs in Basic search mode against the printer's IP. Whatever list comes back
                // replaces the previous data even when empty, so a failed retry never leaves older
                // OIDs to be submitted.
                var collectedData = await _scanService.CollectAllDataAsync(
                    _printerInfo.IP,
                    _printerInfo.Manufacturer,
                    SearchMode.Basic,
                    statusProgress,
                    percentProgress);

                _collectedOidData = collectedData;

                var oidCount = collectedData.Count;
                // An empty result counts as failure. Only a nonzero count sets
                // IsOidCollectionComplete, which is required for submission.
                if (oidCount > 0)
                {
                    // The animation must stop before the final text is written, otherwise the next
                    // timer tick would overwrite it with animated text.
                    StopOidStatusAnimation();
                    OidCollectionStatus = $"OID 수집 완료 - {oidCount}개";
                    OidCollectionStatusIcon = "✅";
                    IsOidCollectionComplete = true;
                    IsOidCollectionFailed = false;
                    HasError = false;
                    ErrorMessage = string.Empty;
                }
                else
                {
                    StopOidStatusAnimation();
                    OidCollectionStatus = "OID 수집 실패 - 데이터 없음";
                    OidCollectionStatusIcon = "❌";
                    IsOidCollectionComplete = false;
                    IsOidCollectionFailed = true;
                    HasError = true;
                    ErrorMessage = "OID 수집에 실패하여 서버에 전송할 수 없습니다.\n\n" +
                                   "가능한 원인:\n" +
                                   "• 프린터가 SNMP를 지원하지 않음\n" +
                                   "• SNMP 서비스가 비활성화됨\n" +
                                   "• Community 이름이 틀림\n" +
                                   "• 방화벽에서 SNMP 포트(161/UDP) 차단";
                }
            }
            catch (Exception ex)
            {
                // An exception ends in the same failed state as an empty result, with the
                // exception message shown both in the status line and in the error banner.
                StopOidStatusAnimation();
                OidCollectionStatus = $"OID 수집 실패: {ex.Message}";
                OidCollectionStatusIcon = "❌";
                IsOidCollectionComplete = false;
                IsOidCollectionFailed = true;
                HasError = true;
                ErrorMessage = $"OID 수집 중 오류가 발생하여 서버에 전송할 수 없습니다.\n\n오류 내용: {ex.Message}";
            }
            finally
            {
                // Cleared on every path so the combined progress flag can drop and the start
                // command can become available again.
                IsOidCollectionInProgress = false;
            }
        }

        /// <summary>
        /// 웹 캡처 창 열기 (수동 조작)
        /// </summary>
        private void OpenWebCaptureWindow()
        {
            try
            {
                WebCaptureStatus = "웹 캡처 창 열기...";
                WebCaptureStatusIcon = "🔄";
                IsWebCaptureInProgress = true;

                // The window is owned by the main window so it stays on top of it while shown
                // modally.
                var captureWindow = new PrinterWebCaptureWindow(_printerInfo, _apiService)
                {
                    Owner = Application.Current.MainWindow
                };

                // 캡처 완료 이벤트 처리
                if (captureWindow.DataContext is PrinterWebCaptureViewModel vm)
                {
                    vm.FirstPageReady += OnWebCaptureFirstPageReady;
                    vm.CaptureCompleted += OnWebCaptureCompleted;
                }

                // Modal로 창 표시 (사용자가 직접 조작)
                captureWindow.ShowDialog();

                // 창이 닫혔을 때 상태 업데이트
                if (!IsWebCaptureComplete)
                {
                    WebCaptureStatus = "웹 캡처 취소됨";
                    WebCaptureStatusIcon = "⚠️";
                }

                // 이벤트 핸들러 제거
                if (captureWindow.DataContext is PrinterWebCaptureViewModel vmDispose)
                {
                    vmDispose.FirstPageReady -= OnWebCaptureFirstPageReady;
                    vmDispose.CaptureCompleted -= OnWebCaptureCompleted;
                }
            }
            catch (Exception ex)
            {
                WebCaptureStatus = $"웹 캡처 오류: {ex.Message}";
                WebCaptureStatusIcon = "❌";
            }
            finally
            {
                // Always cleared, even after an error. If OID collection is still running, the
                // combined progress flag stays true through the OID flag.
                IsWebCaptureInProgress = false;
            }
        }

        private void OnWebCaptureFirstPageReady(object? sender, EventArgs e)
        {
            // The first-page event can fire more than once per window. This guard makes OID
            // collection start at most once per data-collection run.
            if (_oidCollectionStarted)
                return;

            _oidCollectionStarted = true;
            WebCaptureStatus = "웹 캡처 진행 가능";
            WebCaptureStatusIcon = "🌐";

            OidCollectionStatus = "OID 수집 시작...";
            OidCollectionStatusIcon = "🔄";
            UpdateAnimatedOidCollectionStatus("OID 수집 시작중");
            // Started without an await so this handler returns immediately and the capture window
            // keeps working while SNMP runs.
            _oidCollectionTask = CollectSnmpDataAsync();
        }

        private void UpdateAnimatedOidCollectionStatus(string status)
        {
            // The formatter decides whether a progress message should animate. Non-animated
            // messages are shown verbatim and stop any running animation.
            var parsed = OidCollectionStatusTextFormatter.ParseProgressText(status);
            if (!parsed.IsAnimated)
            {
                StopOidStatusAnimation();
                OidCollectionStatus = parsed.StaticText;
                return;
            }

            _oidStatusAnimationBaseText = parsed.BaseText;
            _oidStatusAnimationCount = parsed.Count;

            // The step resets only when the timer is not already running, so repeated progress
            // updates keep the dot phase continuous instead of restarting it.
            if (!_oidStatusAnimationTimer.IsEnabled)
            {
                _oidStatusAnimationStep = 0;
                _oidStatusAnimationTimer.Start();
            }

            RefreshAnimatedOidCollectionStatus();
        }

        private void RefreshAnimatedOidCollectionStatus()
        {
            // Called both from progress updates and from timer ticks, combining the latest base
            // text and count with the current step.
            OidCollectionStatus = OidCollectionStatusTextFormatter.FormatAnimatedText(
                _oidStatusAnimationBaseText,
                _oidStatusAnimationStep,
                _oidStatusAnimationCount);
        }

        private void StopOidStatusAnimation()
        {
            if (_oidStatusAnimationTimer.IsEnabled)
            {
                _oidStatusAnimationTimer.Stop();
            }

            // The base text is left in place. Callers always write OidCollectionStatus after
            // stopping, so it is not shown again until a new animated message replaces it.
            _oidStatusAnimationStep = 0;
            _oidStatusAnimationCount = null;
        }

        /// <summary>
        /// 웹 캡처 완료 처리
        /// </summary>
        private void OnWebCaptureCompleted(object? sender, List<PageCaptureInfo> captures)
        {
            // The list is kept by reference and read only when the submission payload is built.
            _collectedWebCaptures = captures;
            WebCaptureStatus = $"웹 캡처 완료 - {captures.Count}페이지";
            WebCaptureStatusIcon = "✅";
            IsWebCaptureComplete = true;
        }

        /// <summary>
        /// 서버 제출 가능 여부 업데이트
        /// </summary>
        private void UpdateCanSubmit()
        {
            // Submission needs both parts finished successfully. For example, with OIDs complete
            // but no capture finished, the result is false. The failure flag is checked separately
            // because the two are set by different paths.
            CanSubmitToServer = IsOidCollectionComplete && IsWebCaptureComplete && !IsOidCollectionFailed;
            SubmitToServerCommand.RaiseCanExecuteChanged();
        }

        private void UpdateDataCollectionProgressState()
        {
            IsDataCollectionInProgress = IsOidCollectionInProgress || IsWebCaptureInProgress;
        }

        /// <summary>
        /// 서버에 데이터 제출
        /// </summary>
        private async Task SubmitToServerAsync()
        {
            try
            {
                // The collected OIDs are sent as formatted text built from each item's OID, value,
                // raw value and SNMP version, rather than as structured entries.
                var oidTextData = PrinterOidRegistrationTextFormatter.Build(
                    _collectedOidData,
                    item => item.Oid,
                    item => item.Value,
                    item => item.RawValue,
                    item => item.SnmpVersion);

                // OidData is deliberately sent as an empty list and SiteId as null. The member id
                // is null when there is no current session.
                var submitDto = new CombinedDataSubmitDto
                {
                    Manufacturer = PrinterManufacturer,
                    Model = PrinterModel,
                    SerialNumber = PrinterSerialNumber,
                    IpAddress = PrinterIpAddress,
                    SiteId = null, // 전역 지점 선정 제거
                    SubmittedByMemberId = SessionManager.Instance.GetCurrentSession()?.MemberId,
                    OidData = new List<CollectedValueDto>(), // 호환성을 위해 보내지만 빈 리스트
                    OidTextData = oidTextData,
                    WebCaptures = _collectedWebCaptures.Select(wc => new PageCaptureDto
                    {
                        PageNumber = wc.PageNumber,
                        PageTitle = wc.PageTitle,
                        Url = wc.Url,
                        ScreenshotBase64 = wc.ScreenshotBase64,
                        HtmlContent = wc.HtmlContent
                    }).ToList()
                };

                var response = await _apiService.SubmitCombinedDataAsync(submitDto);

                // Only an explicit success closes the dialog. A null response or a failure leaves
                // it open with the collected data intact, so the user can resubmit.
                if (response != null && response.Success)
                {
                    SubmitSucceeded = true;
                    MessageBox.Show(
                        "데이터 제출이 완료되었습니다.",
                        "제출 완료",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    RequestClose?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // Falls back to a generic message when the response or its message is null.
                    MessageBox.Show(
                        $"서버 제출 실패:\n{response?.Message ?? "알 수 없는 오류"}",
                        "제출 실패",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"서버 제출 중 오류가 발생했습니다:\n{ex.Message}",
                    "오류",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 취소
        /// </summary>
        private void Cancel()
        {
            // Cleared before closing so the owner reading SubmitSucceeded after RequestClose
            // treats a cancel as no submission, even after an earlier success.
            SubmitSucceeded = false;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
