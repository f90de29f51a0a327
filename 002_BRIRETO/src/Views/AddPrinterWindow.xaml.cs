/*
 * Hosts the printer-add screen and turns each request event raised by AddPrinterWindowViewModel
 * into a window action: closing, focusing the IP box, or opening a child dialog owned by this
 * window. The child dialogs are a styled message box, duplicate-serial selection, location
 * registration, login and printer matching. Each dialog is shown modally, and its outcome is
 * packed into the ViewModel's result type and returned to the awaiting ViewModel, which keeps
 * every flow decision. SelectedPrinter and PrinterRegistered let the caller read the outcome after
 * this window closes.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using OjX.Core.Models;
using BRIRETO.Models;
using BRIRETO.Services;
using BRIRETO.ViewModels;
using System.Linq;

namespace BRIRETO.Views
{
    /// <summary>
    /// AddPrinterWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class AddPrinterWindow : Window
    {
        /// <summary>
        /// Created once in the constructor; the public result properties read through to it, so
        /// they reflect the ViewModel's state at the moment they are read.
        /// </summary>
        private readonly AddPrinterWindowViewModel _viewModel;
        private readonly ApiService _apiService;

        // 등록된 프린터 정보
        public PrinterInfo? SelectedPrinter => _viewModel.SelectedPrinter;
        
        // 프린터 등록 완료 여부
        public bool PrinterRegistered => _viewModel.PrinterRegistered;

        /// <summary>
        /// Every handler that returns a value runs its dialog inside Dispatcher.InvokeAsync, so the
        /// child window is created on the UI thread. ShowDialog blocks inside that callback until
        /// the child closes, and the awaited value is the result object built afterwards.
        /// </summary>
        public AddPrinterWindow(ApiService apiService, MainWindowViewModel mainViewModel)
        {
            InitializeComponent();
            _apiService = apiService;
            _viewModel = new AddPrinterWindowViewModel(apiService, mainViewModel, null);
            DataContext = _viewModel;

            // ViewModel의 이벤트와 Window의 기능 연결 (계층 분리)
            _viewModel.RequestClose += (s, e) => 
            {
                // Assigning DialogResult requires that this window was opened with ShowDialog; the
                // opener then always receives false from it.
                DialogResult = false;
                Close();
            };

            _viewModel.RequestPrinterInfoRegistration += async (printer) =>
            {
                return await OpenPrinterMatchingWindowAsync(printer);
            };

            // PasswordBox.Password cannot be bound; the box is emptied when the form shows again.
            LoginPasswordBox.PasswordChanged += (s, e) => _viewModel.Password = LoginPasswordBox.Password;
            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(AddPrinterWindowViewModel.IsLoginFormVisible) && _viewModel.IsLoginFormVisible) LoginPasswordBox.Clear();
            };

            _viewModel.RequestFocusIpAddress += (s, e) =>
            {
                IpAddressTextBox.Focus();
                // Puts the caret after the existing address with nothing selected, so typing
                // continues the text instead of replacing it.
                IpAddressTextBox.SelectionStart = IpAddressTextBox.Text.Length;
                IpAddressTextBox.SelectionLength = 0;
            };

            _viewModel.RequestMessageBox += async (message, title, buttonLabels, icon) =>
            {
                return await this.Dispatcher.InvokeAsync(() => 
                {
                    var dialog = new StyledMessageDialog { Owner = this };
                    dialog.Configure(message, title, buttonLabels, icon);
                    dialog.ShowDialog();
                    
                    // 창 닫을 때 설정된 Tag로 결과 반환, 없으면 기본 None
                    return (MessageBoxResult)(dialog.Tag ?? MessageBoxResult.None);
                });
            };

            _viewModel.RequestPrinterSelection += async (printers, serial, ip) =>
            {
                 return await this.Dispatcher.InvokeAsync(() =>
                 {
                     // ToList is needed because the selection window takes a List, and that window
                     // throws ArgumentException when the list is empty.
                     var selectionWindow = new PrinterSelectionWindow(printers.ToList(), serial, ip);
                     selectionWindow.Owner = this;
                     selectionWindow.ShowDialog(); 
                     
                     return new AddPrinterWindowViewModel.PrinterSelectionResult
                     {
                         Action = selectionWindow.Action,
                         SelectedPrinter = selectionWindow.SelectedPrinter
                     };
                 });
            };

            _viewModel.RequestLocationSelection += async (printer, memberId, computer, selectionOnly) =>
            {
                return await this.Dispatcher.InvokeAsync(() =>
                {
                    var locWindow = new AddPrinterLocationWindow(_apiService, printer, memberId, computer, selectionOnly, null, null);
                    locWindow.Owner = this;
                    var result = locWindow.ShowDialog();

                     // Success needs both a true dialog result and the window's own
                     // RegistrationSuccessful flag; a null RegisteredPrinterId becomes 0, so check
                     // Success before using the id.
                     return new AddPrinterWindowViewModel.LocationRegistrationResult
                     {
                         Success = result == true && locWindow.RegistrationSuccessful,
                         RegisteredPrinterId = locWindow.RegisteredPrinterId ?? 0,
                         SelectedSiteId = locWindow.SelectedSiteId,
                         SelectedDepartmentId = locWindow.SelectedDepartmentId,
                         SelectedPrinterName = locWindow.SelectedPrinterName,
                         SelectedLocation = locWindow.SelectedLocation
                     };
                });
            };

            _viewModel.RequestLogin += async () => 
            {
                return await this.Dispatcher.InvokeAsync(() => 
                {
                    var loginWindow = new LoginWindow(_apiService) { Owner = this };
                    var result = loginWindow.ShowDialog();
                    // Only a true dialog result together with LoginSuccessful counts; the member
                    // id is then read from the shared SessionManager session, not from the login
                    // window, and is null when no session exists.
                    if (result == true && loginWindow.LoginSuccessful)
                    {
                        return SessionManager.Instance.GetCurrentSession()?.MemberId;
                    }
                    return null;
                });
            };
        }

        /// <summary>
        /// Cancelled is just the negation of SubmitSucceeded, so any close without a successful
        /// submit reports a cancel. An exception while building or showing the window goes to the
        /// ViewModel's ShowError and is answered with a result left at its default values.
        /// </summary>
        private async Task<AddPrinterWindowViewModel.PrinterInfoRegistrationResult> OpenPrinterMatchingWindowAsync(PrinterInfo printer)
        {
            try 
            {
                return await this.Dispatcher.InvokeAsync(() =>
                {
                    var matchingWindow = new PrinterMatchingWindow(printer, _apiService) { Owner = this };
                    matchingWindow.ShowDialog();

                    return new AddPrinterWindowViewModel.PrinterInfoRegistrationResult
                    {
                        Success = matchingWindow.SubmitSucceeded,
                        Cancelled = !matchingWindow.SubmitSucceeded
                    };
                });
            }
            catch (Exception ex)
            {
                _viewModel.ShowError($"프린터 정보 등록 중 오류 발생: {ex.Message}");
                return new AddPrinterWindowViewModel.PrinterInfoRegistrationResult();
            }
        }
    }
}
