/*
 * Builds a plain-text diagnostic report for one printer in three stages that run in a fixed order:
 * the device's own fields, its counter mappings, and a live counter collection. All three stages
 * append to one shared StringBuilder. After each stage the whole buffer is copied into
 * DiagnosticText so the bound view shows progress, and RequestScrollToEnd lets the view scroll to
 * the newest lines. When the printer has no mappings of its own, the mapping stage asks the API
 * service to look them up. The run starts from the constructor without being awaited, and
 * CloseCommand does nothing but raise RequestClose for the view to act on.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BRIRETO.Infrastructure;
using BRIRETO.Models;
using BRIRETO.Services;

namespace BRIRETO.ViewModels
{
    /// <summary>
    /// 프린터 진단 윈도우 ViewModel
    /// </summary>
    public class DiagnosticWindowViewModel : ViewModelBase
    {
        private readonly IApiService _apiService;
        private readonly ICounterCollectionService _counterService;
        /// <summary>
        /// The printer whose fields are reported and which is handed unchanged to the counter
        /// service in stage three.
        /// </summary>
        private readonly Printer _printer;
        private string _windowTitle = "Printer Diagnostic";
        private string _diagnosticText = "Starting diagnostic...";
        /// <summary>
        /// Becomes true when RunDiagnosticAsync begins and false only after the final report text
        /// has been published.
        /// </summary>
        private bool _isDiagnosticRunning = false;

        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }

        public string DiagnosticText
        {
            get => _diagnosticText;
            set => SetProperty(ref _diagnosticText, value);
        }

        public bool IsDiagnosticRunning
        {
            get => _isDiagnosticRunning;
            set => SetProperty(ref _isDiagnosticRunning, value);
        }

        public RelayCommand CloseCommand { get; }

        public event EventHandler RequestClose;
        /// <summary>
        /// Raised after each later text update so a view showing a growing log can keep its last
        /// line visible.
        /// </summary>
        public event EventHandler RequestScrollToEnd;

        public DiagnosticWindowViewModel(
            IApiService apiService,
            ICounterCollectionService counterService,
            Printer printer)
        {
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _counterService = counterService ?? throw new ArgumentNullException(nameof(counterService));
            _printer = printer ?? throw new ArgumentNullException(nameof(printer));

            WindowTitle = $"진단: {_printer.Name}";

            CloseCommand = new RelayCommand(Close);

            // 진단 시작
            _ = RunDiagnosticAsync();
        }

        /// <summary>
        /// Awaits each stage in turn on the same buffer, so each section follows the one before it.
        /// Each stage publishes its own partial text, and this method publishes the text once more
        /// with the footer added.
        /// </summary>
        private async Task RunDiagnosticAsync()
        {
            IsDiagnosticRunning = true;
            // The one buffer shared by every stage. Each update replaces DiagnosticText with
            // everything written so far, not only the newest lines.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("═══════════════════════════════════════");
            sb.AppendLine("프린터 진단: " + _printer.Name);
            sb.AppendLine("═══════════════════════════════════════");
            sb.AppendLine();

            // 1. 기본 정보
            await AppendBasicInfoAsync(sb);

            // 2. OID 매핑
            await AppendOidMappingsAsync(sb);

            // 3. SNMP 테스트
            await AppendSnmpTestAsync(sb);

            sb.AppendLine();
            sb.AppendLine("═══════════════════════════════════════");
            sb.AppendLine("진단 완료");
            sb.AppendLine("═══════════════════════════════════════");

            DiagnosticText = sb.ToString();
            RequestScrollToEnd?.Invoke(this, EventArgs.Empty);
            IsDiagnosticRunning = false;
        }

        /// <summary>
        /// Lists the printer's fields exactly as they are held. A null field shows as an empty
        /// value after its label, because interpolation renders null as an empty string.
        /// </summary>
        private async Task AppendBasicInfoAsync(StringBuilder sb)
        {
            sb.AppendLine("▶ 1. 기본 정보");
            sb.AppendLine($"  ? 이름: {_printer.Name}");
            sb.AppendLine($"  ? IP 주소: {_printer.IpAddress}");
            sb.AppendLine($"  ? 제조사: {_printer.Manufacturer}");
            sb.AppendLine($"  ? 모델: {_printer.Model}");
            sb.AppendLine($"  ? 시리얼번호: {_printer.SerialNumber}");
            sb.AppendLine($"  ? Community: {_printer.Community}");
            sb.AppendLine($"  ? 상태: {_printer.Status}");
            sb.AppendLine();

            DiagnosticText = sb.ToString();
            // The short pause yields control after the text is published, so the view can show
            // this section before the next stage begins.
            await Task.Delay(100);
        }

        private async Task AppendOidMappingsAsync(StringBuilder sb)
        {
            sb.AppendLine("▶ 2. OID 매핑 정보");

            // A null list and an empty list are treated the same way: both lead to the lookup
            // path.
            if (_printer.OidMappings == null || !_printer.OidMappings.Any())
            {
                sb.AppendLine("  ? OID 매핑 정보가 없습니다!");
                sb.AppendLine();

                // A lookup is tried only when both manufacturer and model are non-empty; otherwise
                // the section ends after the "no mappings" line.
                if (!string.IsNullOrEmpty(_printer.Manufacturer) && !string.IsNullOrEmpty(_printer.Model))
                {
                    string manufacturer = _printer.Manufacturer;
                    string model = _printer.Model;
                    sb.AppendLine("  ? OID 조회 시도 중...");
                    DiagnosticText = sb.ToString();
                    await Task.Delay(100);

                    try
                    {
                        // The lookup result is only written into the report and is never stored on
                        // the printer, so the printer's mappings stay empty for stage three.
                        OidLookupResponse response = await _apiService.LookupOidsAsync(
                            manufacturer, model);

                        // The failure branch also covers a response with Success true but a null
                        // list; in both cases the response Message is shown.
                        if (response.Success && response.OidMappings != null)
                        {
                            sb.AppendLine($"  ? OID 조회 성공: {response.OidMappings.Count}개");
                            sb.AppendLine($"  ? 매칭 타입: {response.MatchType}");
                            sb.AppendLine();

                            // Shows at most five mappings and then a count of the rest. For
                            // example, 12 mappings give five lines plus "... 외 7개".
                            foreach (OidMappingDto mapping in response.OidMappings.Take(5))
                            {
                                sb.AppendLine($"    - {mapping.DisplayName}: {mapping.Oid}");
                                if (!string.IsNullOrEmpty(mapping.SnmpVersion))
                                {
                                    sb.AppendLine($"      SNMP Version: {mapping.SnmpVersion}");
                                }
                            }
                            if (response.OidMappings.Count > 5)
                            {
                                sb.AppendLine($"    ... 외 {response.OidMappings.Count - 5}개");
                            }
                        }
                        else
                        {
                            sb.AppendLine($"  ? OID 조회 실패: {response.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Lookup exceptions are caught and written into the report, so the counter
                        // test still runs afterwards.
                        sb.AppendLine($"  ? OID 조회 오류: {ex.Message}");
                    }
                }
            }
            else
            {
                sb.AppendLine($"  ? OID 매핑: {_printer.OidMappings.Count}개");
                sb.AppendLine();

                // Sorts by ascending Priority before taking ten. For example, 14 mappings show the
                // ten lowest priorities, followed by "... 외 4개".
                foreach (OjX.Core.Models.OidMappingInfo mapping in _printer.OidMappings.OrderBy(o => o.Priority).Take(10))
                {
                    sb.AppendLine($"    [{mapping.Priority}] {mapping.DisplayName}");
                    sb.AppendLine($"        OID: {mapping.Oid}");
                    sb.AppendLine($"        Function: {mapping.FunctionName}");
                    sb.AppendLine($"        Category: {mapping.Category}");
                    if (!string.IsNullOrEmpty(mapping.SnmpVersion))
                    {
                        sb.AppendLine($"        SNMP Version: {mapping.SnmpVersion}");
                    }
                    sb.AppendLine();
                }

                if (_printer.OidMappings.Count > 10)
                {
                    sb.AppendLine($"    ... 외 {_printer.OidMappings.Count - 10}개");
                }
            }

            sb.AppendLine();
            DiagnosticText = sb.ToString();
            RequestScrollToEnd?.Invoke(this, EventArgs.Empty);
            await Task.Delay(100);
        }

        /// <summary>
        /// Collects counters for the printer. On success it lists only the readings that are
        /// present; on failure it lists the error and each per-function verification entry.
        /// </summary>
        private async Task AppendSnmpTestAsync(StringBuilder sb)
        {
            sb.AppendLine("▶ 3. SNMP 연결 테스트");
            sb.AppendLine("  ? 카운터 수집 시도 중...");
            DiagnosticText = sb.ToString();
            RequestScrollToEnd?.Invoke(this, EventArgs.Empty);

            try
            {
                OjX.Core.Models.PrinterCounterData result =
                    await _counterService.CollectCountersAsync(_printer);

                if (result.IsSuccess)
                {
                    sb.AppendLine("  ? 카운터 수집 성공!");
                    sb.AppendLine();
                    sb.AppendLine("  수집된 데이터:");

                    // Every reading is nullable, and missing readings are skipped rather than
                    // shown as zero. N0 adds group separators in the current culture, so 12345
                    // prints as 12,345 in an English culture.
                    if (result.TotalPrintCount.HasValue)
                        sb.AppendLine($"    ? 총 인쇄: {result.TotalPrintCount:N0}매");
                    if (result.BlackPrintCount.HasValue)
                        sb.AppendLine($"    ? 흑백 인쇄: {result.BlackPrintCount:N0}매");
                    if (result.ColorPrintCount.HasValue)
                        sb.AppendLine($"    ? 컬러 인쇄: {result.ColorPrintCount:N0}매");
                    if (result.BlackTonerLevel.HasValue)
                        sb.AppendLine($"    ? 검정 토너: {result.BlackTonerLevel}%");
                    if (result.CyanTonerLevel.HasValue)
                        sb.AppendLine($"    ? 청록 토너: {result.CyanTonerLevel}%");
                    if (result.MagentaTonerLevel.HasValue)
                        sb.AppendLine($"    ? 마젠타 토너: {result.MagentaTonerLevel}%");
                    if (result.YellowTonerLevel.HasValue)
                        sb.AppendLine($"    ? 옐로우 토너: {result.YellowTonerLevel}%");
                    if (!string.IsNullOrEmpty(result.DeviceStatus))
                        sb.AppendLine($"    ? 장치 상태: {result.DeviceStatus}");
                }
                else
                {
                    sb.AppendLine("  ? 카운터 수집 실패");
                    sb.AppendLine($"  오류: {result.ErrorMessage}");

                    if (result.OidVerificationData != null && result.OidVerificationData.Any())
                    {
                        sb.AppendLine();
                        sb.AppendLine("  내용별 상세 상태:");
                        foreach (OjX.Core.Models.OidVerificationData oidData in result.OidVerificationData)
                        {
                            // Picks the detail text: the Error text when there is one, otherwise
                            // "정상" when a raw value exists, and "데이터 없음" when there is neither.
                            string detail = string.IsNullOrEmpty(oidData.Error)
                                ? (string.IsNullOrEmpty(oidData.RawValue) ? "데이터 없음" : "정상")
                                : oidData.Error;

                            sb.AppendLine($"    - {oidData.FunctionName}: {detail}");
                            if (!string.IsNullOrEmpty(oidData.RawValue))
                            {
                                sb.AppendLine($"      값: {oidData.RawValue}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the collection call becomes one report line, and the final
                // text is still published below.
                sb.AppendLine($"  ? 오류 발생: {ex.Message}");
            }

            DiagnosticText = sb.ToString();
            RequestScrollToEnd?.Invoke(this, EventArgs.Empty);
        }

        private void Close()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
