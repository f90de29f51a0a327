/*
 * Holds both a WebView2 and a WebBrowser control and hands them to PrinterWebCaptureViewModel,
 * which drives page loading for the given printer; the window itself only closes, on request or
 * from its close button.
 */
using System.Windows;
using OjX.Core.Models;
using BRIRETO.Services;
using BRIRETO.ViewModels;
using System.Windows.Controls;

namespace BRIRETO.Views
{
    public partial class PrinterWebCaptureWindow : Window
    {
        private readonly PrinterWebCaptureViewModel _viewModel;

        public PrinterWebCaptureWindow(PrinterInfo printerInfo, IApiService apiService)
        {
            InitializeComponent();
            
            // ViewModel 의존성 주입
            _viewModel = new PrinterWebCaptureViewModel(apiService, printerInfo, WebView, EdgeWebView);
            DataContext = _viewModel;

            // ViewModel 이벤트 구독
            _viewModel.RequestClose += (s, e) => Close();

            this.Loaded += PrinterWebCaptureWindow_Loaded;
        }

        /// <summary>
        /// Initialize runs on Loaded rather than in the constructor, so both browser controls are
        /// already in the visual tree when the ViewModel starts using them; Activate and Focus
        /// bring the window forward first.
        /// </summary>
        private void PrinterWebCaptureWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            this.Focus();
            
            // ViewModel 초기화 동작 호출 (WebView 로드)
            _viewModel.Initialize();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
