/*
 * Shows a read-only diagnostic log for one printer: DiagnosticWindowViewModel, built from the API
 * service, counter service and printer, fills DiagnosticText, and the window only closes itself or
 * scrolls the log viewer when the ViewModel signals.
 */
using System.Windows;
using BRIRETO.Services;
using BRIRETO.ViewModels;

namespace BRIRETO.Views
{
    /// <summary>
    /// DiagnosticWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DiagnosticWindow : Window
    {
        private readonly DiagnosticWindowViewModel _viewModel;

        public DiagnosticWindow(IApiService apiService, ICounterCollectionService counterService, BRIRETO.Models.Printer printer)
        {
            InitializeComponent();
            
            // ViewModel 초기화
            _viewModel = new DiagnosticWindowViewModel(apiService, counterService, printer);
            DataContext = _viewModel;

            // ViewModel 이벤트 구독 (View가 그 창 자체에 접근하여 제어)
            _viewModel.RequestClose += (sender, args) => Close();

            // 자동 스크롤 기능: DiagnosticText가 변경됐을 때 호출됨
            // ScrollViewer에 대한 컨트롤 권한을 ViewModel로 넘기지 않고 View가 소유하되,
            // ViewModel이 필요할 때 신호(Action/Event)를 보내는 식으로 설계합니다.
            // 여기서는 가벼운 이벤트 기반으로 Scroll 이벤트를 트리거하게 합니다.
            _viewModel.RequestScrollToEnd += (sender, args) => 
            {
                // Scrolls unconditionally on each signal, so the newest line comes into view even
                // if the user had scrolled up.
                DiagnosticScrollViewer.ScrollToEnd();
            };
        }
    }
}
