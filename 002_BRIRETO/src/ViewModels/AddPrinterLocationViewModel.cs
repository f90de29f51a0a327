/*
 * Drives the printer site/department dialog by loading sites from the API, auto-selecting one, and
 * letting that selection trigger the department load. Sites and Departments are filtered views
 * rebuilt from the full lists in _allSites and _allDepartments. Rebuilds happen on substring or
 * Korean initial-consonant matches of the typed text. _isUpdatingFromSelection stops a picked
 * item's name from re-filtering its own list. On register, typed names that differ from the
 * selection are created on the server first. Then the chosen IDs are returned (selection-only
 * mode) or the printer is registered or updated, and the results are written into _printerInfo
 * before RequestClose is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OjX.Core.Models;
using BRIRETO.Models;
using BRIRETO.Services;

namespace BRIRETO.ViewModels
{
    /// <summary>
    /// 프린터 등록/변경을 위한 ViewModel
    /// 장소, 부서, 위치를 HTTP API를 통해 선택/입력 후 프린터 정보를 등록하거나 변경
    /// </summary>
    public class AddPrinterLocationViewModel : Infrastructure.ViewModelBase
    {
        /// <summary>
        /// Full lists from the most recent load; the filter methods always rebuild the visible
        /// collections from these, so narrowing the list never loses entries.
        /// </summary>
        private List<SiteInfo> _allSites = new();
        private List<DepartmentInfo> _allDepartments = new();

        private readonly IApiService _apiService;
        private readonly PrinterInfo _printerInfo;
        private readonly string _computerName;
        private readonly int _memberId;
        private readonly bool _selectionOnly;
        private readonly int? _initialSiteId;
        private readonly int? _initialDepartmentId;

        /// <summary>
        /// Set only while a selection writes its own name into the text property, so the text
        /// setter skips filtering for that write.
        /// </summary>
        private bool _isUpdatingFromSelection = false;

        private System.Collections.ObjectModel.ObservableCollection<SiteInfo> _sites = new();
        public System.Collections.ObjectModel.ObservableCollection<SiteInfo> Sites
        {
            get => _sites;
            set => SetProperty(ref _sites, value);
        }

        private System.Collections.ObjectModel.ObservableCollection<DepartmentInfo> _departments = new();
        public System.Collections.ObjectModel.ObservableCollection<DepartmentInfo> Departments
        {
            get => _departments;
            set => SetProperty(ref _departments, value);
        }

        private string? _selectedSiteText;
        public string? SelectedSiteText
        {
            get => _selectedSiteText;
            set
            {
                if (SetProperty(ref _selectedSiteText, value))
                {
                    if (!_isUpdatingFromSelection)
                    {
                        FilterSites(value);
                    }

                    // SetProperty has already stored the text, so when the change came from
                    // SelectedSite the names match and the selection survives; only typed text
                    // that differs drops the site and its departments, the full list included, so
                    // the department filter cannot bring the old site's departments back.
                    if (_selectedSite != null && _selectedSite.Name != value?.Trim())
                    {
                        _selectedSite = null;
                        OnPropertyChanged(nameof(SelectedSite));
                        _allDepartments.Clear();
                        Departments.Clear();
                        // The SelectedDepartment setter does nothing further on null, so the text
                        // is cleared separately on the next line.
                        SelectedDepartment = null;
                        SelectedDepartmentText = null;
                    }
                }
            }
        }

        private string? _selectedDepartmentText;
        public string? SelectedDepartmentText
        {
            get => _selectedDepartmentText;
            set
            {
                if (SetProperty(ref _selectedDepartmentText, value) && !_isUpdatingFromSelection)
                {
                    FilterDepartments(value);
                }
            }
        }

        private SiteInfo? _selectedSite;
        public SiteInfo? SelectedSite
        {
            get => _selectedSite;
            set
            {
                // Only a non-null pick syncs the text and loads departments; setting null just
                // stores it.
                if (SetProperty(ref _selectedSite, value) && value != null)
                {
                    _isUpdatingFromSelection = true;
                    SelectedSiteText = value.Name;
                    _isUpdatingFromSelection = false;
                    // Fire-and-forget: LoadDepartmentsAsync catches its own exceptions and reports
                    // them through ShowError.
                    _ = LoadDepartmentsAsync(value.Id);
                }
            }
        }

        private DepartmentInfo? _selectedDepartment;
        public DepartmentInfo? SelectedDepartment
        {
            get => _selectedDepartment;
            set
            {
                if (SetProperty(ref _selectedDepartment, value) && value != null)
                {
                    _isUpdatingFromSelection = true;
                    SelectedDepartmentText = value.Name;
                    _isUpdatingFromSelection = false;
                }
            }
        }

        private string? _errorMessage;
        public string? ErrorMessage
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

        private string _windowTitle = "프린터 설치 장소 선택";
        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }

        private string _registerButtonText = "등록";
        public string RegisterButtonText
        {
            get => _registerButtonText;
            set => SetProperty(ref _registerButtonText, value);
        }

        private string _printerName = "";
        public string PrinterName
        {
            get => _printerName;
            set => SetProperty(ref _printerName, value);
        }

        private string _location = "";
        public string Location
        {
            get => _location;
            set => SetProperty(ref _location, value);
        }

        /// <summary>
        /// Outputs the caller reads after RequestClose; RequestClose is raised for both success and
        /// cancel, so RegistrationSuccessful tells them apart.
        /// </summary>
        public bool RegistrationSuccessful { get; private set; }
        public int? RegisteredPrinterId { get; private set; }
        public int SelectedSiteIdResult { get; private set; }
        public int? SelectedDepartmentIdResult { get; private set; }
        public string? SelectedLocation => Location;

        public Infrastructure.AsyncRelayCommand RegisterCommand { get; }
        public Infrastructure.RelayCommand CancelCommand { get; }

        public event EventHandler? RequestClose;

        /// <summary>
        /// Turned off in the constructor whenever an initial site id is given.
        /// </summary>
        private bool _isSiteSelectionEnabled = true;
        public bool IsSiteSelectionEnabled
        {
            get => _isSiteSelectionEnabled;
            set => SetProperty(ref _isSiteSelectionEnabled, value);
        }

        public AddPrinterLocationViewModel(
            IApiService apiService,
            PrinterInfo printerInfo,
            int memberId,
            string computerName = "",
            bool selectionOnly = false,
            int? initialSiteId = null,
            int? initialDepartmentId = null)
        {
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _printerInfo = printerInfo ?? throw new ArgumentNullException(nameof(printerInfo));
            _memberId = memberId;
            _computerName = computerName;
            _selectionOnly = selectionOnly;
            _initialSiteId = initialSiteId;
            _initialDepartmentId = initialDepartmentId;

            if (_initialSiteId.HasValue)
            {
                IsSiteSelectionEnabled = false;
            }

            // The location is copied only when it is non-blank, so Location otherwise keeps its
            // empty default.
            if (!string.IsNullOrWhiteSpace(_printerInfo.Location))
            {
                Location = _printerInfo.Location ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(_printerInfo.Name))
            {
                PrinterName = _printerInfo.Name ?? string.Empty;
            }
            else
            {
                // Fallback name, e.g. Manufacturer null and Model "X100" gives "Unknown X100";
                // RegisterAsync builds the same string if PrinterName is later blanked.
                var manufacturer = _printerInfo.Manufacturer ?? "Unknown";
                var model = _printerInfo.Model ?? "Unknown";
                PrinterName = $"{manufacturer} {model}";
            }

            // Selection-only mode wins over update mode for the labels, even when the printer
            // already has a ServerId.
            if (_selectionOnly)
            {
                WindowTitle = "새 장소/부서 선택";
                RegisterButtonText = "선택";
            }
            else if (_printerInfo.ServerId.HasValue)
            {
                WindowTitle = "프린터 설치 장소 변경";
                RegisterButtonText = "변경";
            }

            RegisterCommand = new Infrastructure.AsyncRelayCommand(RegisterAsync, CanRegister);
            CancelCommand = new Infrastructure.RelayCommand(Cancel);

            // Not awaited; LoadSitesAsync handles its own errors, and its site selection chains
            // into the department load.
            _ = LoadSitesAsync();
        }

        private async Task LoadSitesAsync()
        {
            try
            {
                var sites = await _apiService.GetSitesAsync(_memberId);
                // The API result is enumerated twice here, once into the master list and once into
                // Sites.
                _allSites = sites.ToList();
                Sites.Clear();
                foreach (var site in sites)
                {
                    Sites.Add(site);
                }

                if (Sites.Count > 0)
                {
                    // An initial id that is not in the list falls back to the first site; an empty
                    // list leaves no selection, so departments are never loaded.
                    if (_initialSiteId.HasValue)
                    {
                        SelectedSite = Sites.FirstOrDefault(s => s.Id == _initialSiteId.Value) ?? Sites[0];
                    }
                    else
                    {
                        SelectedSite = Sites[0];
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError($"장소 목록 로드 실패: {ex.Message}");
            }
        }

        private async Task LoadDepartmentsAsync(int siteId)
        {
            try
            {
                var departments = await _apiService.GetDepartmentsAsync(siteId);
                // A reply for a site that is no longer selected is dropped.
                if (_selectedSite?.Id != siteId) return;
                _allDepartments = departments.ToList();
                Departments.Clear();
                foreach (var dept in departments)
                {
                    Departments.Add(dept);
                }

                if (Departments.Count > 0)
                {
                    if (_initialDepartmentId.HasValue)
                    {
                        // _initialDepartmentId is applied on every department load, not only the
                        // first, and falls back to the first department when that id is absent for
                        // the current site.
                        SelectedDepartment = Departments.FirstOrDefault(d => d.Id == _initialDepartmentId.Value) ?? Departments[0];
                    }
                    else
                    {
                        SelectedDepartment = Departments[0];
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError($"부서 목록 로드 실패: {ex.Message}");
            }
        }

        private bool CanRegister()
        {
            // 자유 텍스트 입력도 허용 (콤보박스 선택을 강제하지 않음)
            return !string.IsNullOrWhiteSpace(SelectedSiteText) && !string.IsNullOrWhiteSpace(SelectedDepartmentText);
        }

        /// <summary>
        /// Validates the limit, resolves or creates the site and then the department (the
        /// department needs the resolved siteId), and either returns the IDs or sends
        /// RegisterPrinterAsync. The finally block restores the button label on every exit path.
        /// </summary>
        private async Task RegisterAsync()
        {
            ClearError();

            try
            {
                // A printer that already has a server id is treated as an update.
                var isUpdate = _printerInfo.ServerId.HasValue;

                // The limit is checked only for new registrations outside selection-only mode, and
                // is skipped when there is no session; e.g. 5 registered with a maximum of 5 is
                // blocked.
                if (!isUpdate && !_selectionOnly)
                {
                    var session = Services.SessionManager.Instance.GetCurrentSession();
                    if (session != null && session.CurrentPrinterCount >= session.MaxPrinters)
                    {
                        var mes = $"프린터 등록 대수 한도에 도달했습니다.\n\n" +
                                  $"현재 등록: {session.CurrentPrinterCount}대 / 최대: {session.MaxPrinters}대\n\n" +
                                  "추가 등록을 원하시면 기존 프린터를 삭제하거나\n관리자에게 연락하여 한도를 늘려주세요.";
                        ShowError(mes);
                        return;
                    }
                }

                RegisterButtonText = isUpdate ? "변경 중..." : "등록 중...";

                // Site 확인/생성
                int siteId;
                // The selected id is reused only if the trimmed text still equals the selected
                // name; any other text is sent as a new site name.
                if (SelectedSite != null && SelectedSite.Name == SelectedSiteText?.Trim())
                {
                    siteId = SelectedSite.Id;
                }
                else if (!string.IsNullOrWhiteSpace(SelectedSiteText))
                {
                    var checkSiteName = SelectedSiteText.Trim();
                    var newSite = await _apiService.CreateSiteAsync(new CreateSiteRequest
                    {
                        MemberId = _memberId,
                        Name = checkSiteName,
                        SiteType = "Office"
                    });

                    // The server may report the name as already existing; the user must confirm
                    // reuse, or the whole registration stops.
                    if (newSite.IsExisting)
                    {
                        var result = MessageBoxService.Show(
                            $"'{newSite.Name}' 장소명이 이미 존재합니다.\n기존 등록된 장소를 그대로 사용하시겠습니까?",
                            "장소 중복 확인",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (result != MessageBoxResult.Yes)
                        {
                            RegisterButtonText = isUpdate ? "변경" : "등록";
                            return;
                        }
                    }

                    // An Id of 0 or the name "Error" from the service is treated as a failed
                    // creation.
                    if (newSite.Id == 0 || newSite.Name == "Error")
                    {
                        ShowError($"장소 생성 실패: '{SelectedSiteText}'\n서버 오류가 발생했습니다. 다시 시도해주세요.");
                        RegisterButtonText = isUpdate ? "변경" : "등록";
                        return;
                    }

                    siteId = newSite.Id;
                }
                else
                {
                    ShowError("장소를 선택하거나 입력하세요.");
                    return;
                }

                // Department 확인/생성
                int departmentId;
                // This branch mirrors the site logic, and a new department is created under the
                // siteId resolved above.
                if (SelectedDepartment != null && SelectedDepartment.Name == SelectedDepartmentText?.Trim())
                {
                    departmentId = SelectedDepartment.Id;
                }
                else if (!string.IsNullOrWhiteSpace(SelectedDepartmentText))
                {
                    var checkDeptName = SelectedDepartmentText.Trim();
                    var newDept = await _apiService.CreateDepartmentAsync(new CreateDepartmentRequest
                    {
                        SiteId = siteId,
                        Name = checkDeptName
                    });

                    if (newDept.IsExisting)
                    {
                        var result = MessageBoxService.Show(
                            $"'{newDept.Name}' 부서명이 이미 존재합니다.\n기존 등록된 부서를 그대로 사용하시겠습니까?",
                            "부서 중복 확인",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (result != MessageBoxResult.Yes)
                        {
                            RegisterButtonText = isUpdate ? "변경" : "등록";
                            return;
                        }
                    }

                    if (newDept.Id == 0 || newDept.Name == "Error")
                    {
                        ShowError($"부서 생성 실패: '{SelectedDepartmentText}'\n서버 오류가 발생했습니다. 다시 시도해주세요.");
                        RegisterButtonText = isUpdate ? "변경" : "등록";
                        return;
                    }

                    departmentId = newDept.Id;
                }
                else
                {
                    ShowError("부서를 선택하거나 입력하세요.");
                    return;
                }

                // Selection-only mode stops before any printer call, though a typed site or
                // department may already have been created on the server above.
                if (_selectionOnly)
                {
                    RegistrationSuccessful = true;
                    SelectedSiteIdResult = siteId;
                    SelectedDepartmentIdResult = departmentId;
                    _printerInfo.SiteId = siteId;
                    _printerInfo.SiteName = SelectedSiteText;
                    _printerInfo.DepartmentId = departmentId;
                    _printerInfo.DepartmentName = SelectedDepartmentText;
                    _printerInfo.Location = Location;
                    RequestClose?.Invoke(this, EventArgs.Empty);
                    return;
                }

                var name = string.IsNullOrWhiteSpace(PrinterName)
                    ? $"{_printerInfo.Manufacturer ?? "Unknown"} {_printerInfo.Model ?? "Unknown"}"
                    : PrinterName.Trim();

                var request = new RegisterPrinterRequest
                {
                    MemberId = _memberId,
                    SiteId = siteId,
                    DepartmentId = departmentId,
                    DepartmentName = SelectedDepartment == null ? SelectedDepartmentText?.Trim() : null,
                    IpAddress = _printerInfo.IP,
                    Name = name,
                    Manufacturer = _printerInfo.Manufacturer ?? "Unknown",
                    Model = _printerInfo.Model ?? "Unknown",
                    SerialNumber = _printerInfo.SerialNumber,
                    Description = _printerInfo.Description,
                    Location = string.IsNullOrWhiteSpace(Location) ? null : Location.Trim(),
                    ComputerName = _computerName,
                    InstanceId = _printerInfo.InstanceId
                };

                // The same call serves both new registration and update; isUpdate only affects
                // labels and messages.
                var response = await _apiService.RegisterPrinterAsync(request);

                if (response.Success)
                {
                    RegistrationSuccessful = true;
                    // The response's PrinterId is used when present, else the existing ServerId,
                    // which is null for a new printer.
                    RegisteredPrinterId = response.PrinterId ?? _printerInfo.ServerId;

                    // When the server echoes the printer, its site, location and server id are
                    // used, but the department name still comes from the typed text. A blank
                    // returned InstanceId keeps the old one.
                    if (response.Printer != null)
                    {
                        _printerInfo.ServerId = response.Printer.ServerId;
                        _printerInfo.SiteId = response.Printer.SiteId;
                        _printerInfo.SiteName = response.Printer.SiteName;
                        _printerInfo.DepartmentId = response.Printer.DepartmentId;
                        _printerInfo.DepartmentName = SelectedDepartmentText;
                        _printerInfo.Location = response.Printer.Location;
                        _printerInfo.InstanceId = string.IsNullOrWhiteSpace(response.InstanceId) ? _printerInfo.InstanceId : response.InstanceId;
                    }
                    else
                    {
                        _printerInfo.SiteId = siteId;
                        _printerInfo.SiteName = SelectedSiteText;
                        _printerInfo.DepartmentId = departmentId;
                        _printerInfo.DepartmentName = SelectedDepartmentText;
                        _printerInfo.Location = Location;
                    }

                    RequestClose?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    var msg = response.Message ?? "";
                    // Any failure message containing the given phrase or the letters "IP" is shown
                    // as the duplicate-IP message.
                    if (msg.Contains("이미 등록된") || msg.Contains("IP"))
                    {
                        ShowError($"⚠️ 등록된 IP 주소입니다.\n\n{response.Message}\n\n다른 프린터를 선택하거나 기존 프린터를 삭제한 후 다시 시도하세요.");
                    }
                    else
                    {
                        ShowError($"프린터 {(isUpdate ? "업데이트" : "등록")} 실패: {response.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // ServerId is read at catch time, so it reflects any update made before the
                // exception.
                var act = _printerInfo.ServerId.HasValue ? "업데이트" : "등록";
                ShowError($"프린터 {act} 실패: {ex.Message}");
            }
            finally
            {
                // Reads ServerId after a possible successful response, so a newly registered
                // printer's label becomes "변경".
                RegisterButtonText = _printerInfo.ServerId.HasValue ? "변경" : "등록";
            }
        }

        private void Cancel()
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private void ShowError(string message)
        {
            ErrorMessage = message;
            HasError = true;
        }

        private void ClearError()
        {
            ErrorMessage = null;
            HasError = false;
        }

        /// <summary>
        /// Clear-and-add keeps the same collection instance the view is bound to. E.g. "서울" matches
        /// "서울본사" as a case-insensitive substring, and "ㅅㅇ" matches it through initial consonants.
        /// </summary>
        private void FilterSites(string? searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                Sites.Clear();
                foreach (var site in _allSites)
                {
                    Sites.Add(site);
                }
            }
            else
            {
                var filtered = _allSites
                    .Where(s => s.Name.AsSpan().Contains(searchText.AsSpan(), StringComparison.OrdinalIgnoreCase)
                             || MatchesInitialConsonants(s.Name, searchText))
                    .ToList();

                Sites.Clear();
                foreach (var site in filtered)
                {
                    Sites.Add(site);
                }
            }
        }

        /// <summary>
        /// Works the same way as FilterSites, applied to the current site's departments.
        /// </summary>
        private void FilterDepartments(string? searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
            {
                Departments.Clear();
                foreach (var dept in _allDepartments)
                {
                    Departments.Add(dept);
                }
            }
            else
            {
                var filtered = _allDepartments
                    .Where(d => d.Name.AsSpan().Contains(searchText.AsSpan(), StringComparison.OrdinalIgnoreCase)
                             || MatchesInitialConsonants(d.Name, searchText))
                    .ToList();

                Departments.Clear();
                foreach (var dept in filtered)
                {
                    Departments.Add(dept);
                }
            }
        }

        /// <summary>
        /// Returns true when the search characters appear in order, not necessarily adjacent, in
        /// the text. E.g. "ㅅㅂ" matches "서울본사" via 서 then 본.
        /// </summary>
        private bool MatchesInitialConsonants(string? text, string? search)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search)) return false;

            // The nineteen initial consonants in Unicode composition order, indexed by the
            // quotient computed below.
            char[] cho = new char[] {
                'ㄱ', 'ㄲ', 'ㄴ', 'ㄷ', 'ㄸ', 'ㄹ', 'ㅁ', 'ㅂ', 'ㅃ',
                'ㅅ', 'ㅆ', 'ㅇ', 'ㅈ', 'ㅉ', 'ㅊ', 'ㅋ', 'ㅌ', 'ㅍ', 'ㅎ'
            };

            int searchIndex = 0;
            foreach (char c in text)
            {
                // Returns true as soon as every search character is consumed; the final return
                // covers a match completed on the last text character.
                if (searchIndex >= search.Length) return true;

                char targetChar = search[searchIndex];

                // Precomposed Hangul syllables are compared only by their initial consonant. A
                // full syllable typed in the search therefore never matches here and is left to
                // the substring check.
                if (c >= 0xAC00 && c <= 0xD7A3)
                {
                    // Each initial consonant spans 21 vowels × 28 finals = 588 syllables. E.g. 서
                    // (U+C11C): 0x151C = 5404, and 5404 / 588 = 9, which is ㅅ. The largest index
                    // is 11171 / 588 = 18, the last entry.
                    int choIndex = (c - 0xAC00) / 588;
                    if (cho[choIndex] == targetChar)
                    {
                        searchIndex++;
                    }
                }
                else
                {
                    // Other characters must match exactly, case included, unlike the
                    // case-insensitive substring test.
                    if (c == targetChar)
                    {
                        searchIndex++;
                    }
                }
            }

            return searchIndex == search.Length;
        }
    }
}
