/*
 * Shows data collection and registration progress for one scanned printer, leaving the work to
 * PrinterMatchingViewModel; when the ViewModel asks to close, the dialog result is set to
 * SubmitSucceeded, the value the opener reads.
 */
using System.Windows;
using OjX.Core.Models;
using BRIRETO.Services;
using BRIRETO.ViewModels;

namespace BRIRETO.Views
{
    /// <summary>
    /// PrinterMatchingWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PrinterMatchingWindow : Window
    {
        private readonly PrinterMatchingViewModel _viewModel;

        public bool SubmitSucceeded => _viewModel.SubmitSucceeded;

        public PrinterMatchingWindow(PrinterInfo printerInfo, IApiService apiService)
        {
            InitializeComponent();

             // ViewModel 초기화
            _viewModel = new PrinterMatchingViewModel(printerInfo, apiService);
            DataContext = _viewModel;

            // ViewModel 이벤트 구독
            _viewModel.RequestClose += (sender, args) => 
            {
                DialogResult = _viewModel.SubmitSucceeded;
                Close();
            };

            Loaded += PrinterMatchingWindow_Loaded;
        }

        private void PrinterMatchingWindow_Loaded(object sender, RoutedEventArgs e)
        {
             // 창이 로드되면 자동으로 데이터 수집 시작
             if (_viewModel.StartDataCollectionCommand.CanExecute(null))
             {
                 _viewModel.StartDataCollectionCommand.Execute(null);
             }
        }
    }
}
