/*
 * The site/department dialog: a view over AddPrinterLocationViewModel, which loads the sites,
 * creates typed-in sites and departments and registers, updates or only selects. The view model
 * raises RequestClose both after success and on cancel; the window then closes with its
 * RegistrationSuccessful flag as the dialog result, so it must be shown with ShowDialog. The
 * properties below hand the view model's results to the caller.
 */
using System.Windows;
using OjX.Core.Models;
using BRIRETO.Services;
using BRIRETO.ViewModels;

namespace BRIRETO.Views
{
    /// <summary>
    /// AddPrinterLocationWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class AddPrinterLocationWindow : Window
    {
        private readonly AddPrinterLocationViewModel _viewModel;

        public AddPrinterLocationWindow(
            ApiService apiService,
            PrinterInfo printerInfo,
            int memberId,
            string computerName,
            bool selectionOnly,
            int? siteId,
            int? departmentId)
        {
            InitializeComponent();

            _viewModel = new AddPrinterLocationViewModel(apiService, printerInfo, memberId, computerName, selectionOnly, siteId, departmentId);
            DataContext = _viewModel;

            _viewModel.RequestClose += (sender, args) => DialogResult = _viewModel.RegistrationSuccessful;
        }

        public bool RegistrationSuccessful => _viewModel.RegistrationSuccessful;
        public int? RegisteredPrinterId => _viewModel.RegisteredPrinterId;
        public int SelectedSiteId => _viewModel.SelectedSiteIdResult;
        public int? SelectedDepartmentId => _viewModel.SelectedDepartmentIdResult;
        public string SelectedPrinterName => _viewModel.PrinterName;
        public string? SelectedLocation => _viewModel.SelectedLocation;
    }
}
