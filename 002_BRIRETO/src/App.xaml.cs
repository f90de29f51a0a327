/*
 * Starts the desktop app. OnStartup builds one service container with a single instance of each
 * service and of MainWindowViewModel, points ApiService at BRIRETO_API_BASE_URL when that variable
 * is set (otherwise its default address stays), shows the main window with the view model, sets up
 * the tray icon and then runs InitializeAsync and CheckStartupRegistration. Closing the main window
 * only hides it, so collection goes on in the tray; the tray's Open and double click show it again,
 * CollectNow runs a full collection and Exit cleans up and shuts down. Everything is created on the
 * UI thread, which AutoCollectionService and MainWindowViewModel need for their dispatchers.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using BRIRETO.Services;
using BRIRETO.Services.Abstractions;
using BRIRETO.ViewModels;
using BRIRETO.Views;

namespace BRIRETO
{
    /// <summary>
    /// App.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : Application
    {
        private static ServiceProvider? _serviceProvider;

        /// <summary>
        /// Null until OnStartup has built the container; callers then fall back to new instances.
        /// </summary>
        public static IServiceProvider? GetServiceProvider() => _serviceProvider;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var services = new ServiceCollection();
            services.AddSingleton<ApiService>();
            services.AddSingleton<IApiService>(sp => sp.GetRequiredService<ApiService>());
            services.AddSingleton<ILocalStorageService, LocalStorageService>();
            services.AddSingleton<ICounterCollectionService, CounterCollectionService>();
            services.AddSingleton<ISessionService, SessionService>();
            services.AddSingleton<IAutoCollectionService, AutoCollectionService>();
            services.AddSingleton<OidSyncService>();
            services.AddSingleton<ITrayIconService, TrayIconService>();
            services.AddSingleton<MainWindowViewModel>();
            _serviceProvider = services.BuildServiceProvider();

            // 환경 변수가 있으면 API 주소로 사용 (서비스와 동일)
            var baseUrl = Environment.GetEnvironmentVariable("BRIRETO_API_BASE_URL");
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                _serviceProvider.GetRequiredService<ApiService>().SetBaseUrl(baseUrl);
            }

            var viewModel = _serviceProvider.GetRequiredService<MainWindowViewModel>();
            var mainWindow = new MainWindow { DataContext = viewModel };
            MainWindow = mainWindow;
            // 닫기 버튼은 트레이로 숨김 (종료는 트레이 메뉴의 종료)
            mainWindow.Closing += (s, args) =>
            {
                args.Cancel = true;
                mainWindow.Hide();
            };
            mainWindow.Show();

            var trayIconService = _serviceProvider.GetRequiredService<ITrayIconService>();
            trayIconService.Initialize();
            trayIconService.TrayIconDoubleClick += (s, args) => ShowMainWindow();
            trayIconService.TrayMenuItemClick += async (s, args) =>
            {
                switch (args.MenuItemName)
                {
                    case "Open":
                        ShowMainWindow();
                        break;
                    case "CollectNow":
                        await viewModel.CollectAllPrintersAsync();
                        break;
                    case "Exit":
                        viewModel.Cleanup();
                        Shutdown();
                        break;
                }
            };

            await viewModel.InitializeAsync();
            viewModel.CheckStartupRegistration();
        }

        /// <summary>
        /// Disposing the container disposes the tray icon, so it leaves the tray with the app.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            _serviceProvider?.Dispose();
            base.OnExit(e);
        }

        private void ShowMainWindow()
        {
            MainWindow.Show();
            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }
            MainWindow.Activate();
        }
    }
}
