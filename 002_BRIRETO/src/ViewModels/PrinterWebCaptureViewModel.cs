/*
 * Drives a capture window for a printer's admin page. It holds an Edge WebView2 control and a
 * legacy WebBrowser and shows only the active one. Initialize tries WebView2 first and switches to
 * WebBrowser if setup fails. Navigation events from both controls update one shared loaded flag,
 * which gates capturing and raises FirstPageReady once. A capture reads the title and HTML, then
 * takes a JPEG of the whole page by sizing the page to its measured extent, falling back to an
 * on-screen copy and then a WPF render. Results are numbered in CapturedPages, up to five, and
 * submitting hands a copy of that list to CaptureCompleted subscribers.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Input;
using OjX.Core.Models;
using BRIRETO.Infrastructure;
using BRIRETO.Services;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;
using DrawingImage = System.Drawing.Image;
using DrawingImageFormat = System.Drawing.Imaging.ImageFormat;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;

namespace BRIRETO.ViewModels
{
    /// <summary>
    /// Exposes commands and bindable status for the capture view and owns both browser controls
    /// passed in by the caller. Every state change funnels through UpdateStatus so bindings and
    /// command enablement stay in step.
    /// </summary>
    public class PrinterWebCaptureViewModel : ViewModelBase
    {
        private readonly IApiService _apiService;
        private readonly PrinterInfo _printerInfo;
        private readonly WebBrowser _webBrowser;
        private readonly WebView2 _edgeWebView;
        /// <summary>
        /// True while WebView2 is the active engine. It decides which control is visible, which one
        /// captures, and where title, HTML and URL are read from.
        /// </summary>
        private bool _useWebView2;
        /// <summary>
        /// Text shown in BrowserEngineStatus after falling back to WebBrowser. It holds the
        /// exception type name from a failed WebView2 setup.
        /// </summary>
        private string? _webView2UnavailableReason;
        private bool _isBrowserEngineDetectionCompleted;
        /// <summary>
        /// Set once the WebView2 environment and the certificate handler are in place, so a later
        /// initialization only navigates and does not subscribe the handler again.
        /// </summary>
        private bool _isWebView2Configured;
        /// <summary>
        /// Shared by both engines: cleared when a navigation starts and set when one finishes.
        /// CanCapture and IsDocumentReady read it.
        /// </summary>
        private bool _isPageLoaded;
        /// <summary>
        /// These two flags make FirstPageReady fire at most once per Initialize call. Initialize
        /// resets them, and TryRaiseFirstPageReadyAsync sets them when it raises the event.
        /// </summary>
        private bool _isWaitingForFirstPageReady;
        private bool _hasRaisedFirstPageReady;
        /// <summary>
        /// Last known address of the active page, used when the control's Source is not available.
        /// </summary>
        private string _currentUrl = string.Empty;

        private const int MaxCapturePages = 5;
        /// <summary>
        /// Used both as the wait before a capture and as the wait before raising FirstPageReady, in
        /// milliseconds.
        /// </summary>
        private const int FirstPageReadyTimeoutMs = 5000;
        private const string WebView2UserDataFolderName = "WebView2";

        /// <summary>
        /// COM interface declared so the WebBrowser document object can draw itself onto a GDI
        /// device context for the legacy full-page capture.
        /// </summary>
        [ComImport]
        [Guid("0000010d-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IViewObject
        {
            void Draw([MarshalAs(UnmanagedType.U4)] uint dwDrawAspect, int lindex, IntPtr pvAspect,
                      [In] IntPtr ptd, IntPtr hdcTargetDev, IntPtr hdcDraw,
                      [MarshalAs(UnmanagedType.Struct)] ref RECT lprcBounds,
                      [MarshalAs(UnmanagedType.Struct)] ref RECT lprcWBounds,
                      IntPtr pfnContinue, [MarshalAs(UnmanagedType.U4)] uint dwContinue);
        }

        /// <summary>
        /// Sequential layout keeps the fields in the same order as the native rectangle that Draw
        /// expects, so it can be passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Reports which path produced the image. Failed is the zero value, so a default result
        /// counts as a failure.
        /// </summary>
        private enum CaptureMode
        {
            Failed = 0,
            FullPage,
            ScreenRegionFallback,
            RenderTargetFallback
        }

        /// <summary>
        /// Always plain HTTP to the printer's IP. Both engines navigate here first, and the
        /// certificate handler compares hosts against the same IP.
        /// </summary>
        public string PrinterUrl => $"http://{_printerInfo.IP}";

        public ObservableCollection<PageCaptureInfo> CapturedPages { get; } = new();

        public bool HasCapturedPages => CapturedPages.Count > 0;

        /// <summary>
        /// Capturing needs both room and a loaded page. For example, with 4 pages and the page
        /// loaded it is true; after the fifth capture, or during a navigation, it is false.
        /// </summary>
        public bool CanCapture => CapturedPages.Count < MaxCapturePages && _isPageLoaded;

        public string CaptureStatusMessage => $"{CapturedPages.Count} / {MaxCapturePages}";

        public string BrowserEngineStatus
        {
            // Four states in this order: detection not yet done, legacy engine with or without a
            // failure reason, WebView2 still being prepared, WebView2 ready. The architecture
            // label comes from whether the process runs as 64-bit.
            get
            {
                if (!_useWebView2)
                {
                    if (_isBrowserEngineDetectionCompleted)
                    {
                        return string.IsNullOrWhiteSpace(_webView2UnavailableReason)
                            ? $"브라우저: IE {ProcessArchitectureLabel}"
                            : $"브라우저: IE {ProcessArchitectureLabel} ({_webView2UnavailableReason})";
                    }

                    return "브라우저: 확인중";
                }

                return _isWebView2Configured
                    ? $"브라우저: WebView2 {ProcessArchitectureLabel}"
                    : $"브라우저: WebView2 준비중 {ProcessArchitectureLabel}";
            }
        }

        private static string ProcessArchitectureLabel => Environment.Is64BitProcess ? "x64" : "x86";

        public ICommand RefreshCommand { get; }
        public ICommand CaptureCurrentPageCommand { get; }
        public ICommand SubmitAllPagesCommand { get; }

        public event EventHandler<List<PageCaptureInfo>>? CaptureCompleted;
        public event EventHandler? RequestClose;
        public event EventHandler? FirstPageReady;

        /// <summary>
        /// All four dependencies are required. Until Initialize runs, the legacy control is visible
        /// and the WebView2 control is collapsed. Events on both engines are hooked here so that
        /// whichever one becomes active keeps the shared loaded flag and URL current.
        /// </summary>
        public PrinterWebCaptureViewModel(IApiService apiService, PrinterInfo printerInfo, WebBrowser webBrowser, WebView2 edgeWebView)
        {
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _printerInfo = printerInfo ?? throw new ArgumentNullException(nameof(printerInfo));
            _webBrowser = webBrowser ?? throw new ArgumentNullException(nameof(webBrowser));
            _edgeWebView = edgeWebView ?? throw new ArgumentNullException(nameof(edgeWebView));
            _useWebView2 = false;

            ApplyBrowserVisibility();
            _webBrowser.Navigating += WebBrowser_Navigating;
            _webBrowser.LoadCompleted += WebBrowser_LoadCompleted;
            _edgeWebView.NavigationStarting += EdgeWebView_NavigationStarting;
            _edgeWebView.NavigationCompleted += EdgeWebView_NavigationCompleted;

            RefreshCommand = new RelayCommand(Refresh);
            // The CanCapture predicate is re-evaluated when UpdateStatus invalidates the command
            // manager, so the capture button follows load state and page count.
            CaptureCurrentPageCommand = new AsyncRelayCommand(CaptureCurrentPageAsync, () => CanCapture);
            SubmitAllPagesCommand = new AsyncRelayCommand(SubmitAllPagesAsync);
        }

        /// <summary>
        /// Entry point for the view. It is async void, so every exception is caught here and shown
        /// in a message box instead of escaping to the caller.
        /// </summary>
        public async void Initialize()
        {
            try
            {
                // Resets the first-page tracking so the FirstPageReady event can fire again for
                // this load.
                _isPageLoaded = false;
                _isWaitingForFirstPageReady = true;
                _hasRaisedFirstPageReady = false;
                UpdateStatus();
                _currentUrl = PrinterUrl;
                _webView2UnavailableReason = null;
                // WebView2 is marked active and detection complete before setup starts, so the
                // status reads as WebView2 being prepared rather than still checking.
                _useWebView2 = true;
                _isBrowserEngineDetectionCompleted = true;
                ApplyBrowserVisibility();
                if (await TryInitializeWebView2AndNavigateAsync())
                {
                    return;
                }

                // Keeps the specific reason already stored by the setup attempt and only fills in
                // a generic one if none was stored, then switches the visible control to the
                // legacy engine.
                _webView2UnavailableReason ??= "초기화 실패";
                _isBrowserEngineDetectionCompleted = true;
                _useWebView2 = false;
                ApplyBrowserVisibility();
                NavigateWithIe(PrinterUrl);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show($"페이지 로드 실패:\n{ex.Message}", "오류", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears the loaded flag first so capture stays blocked until the reload finishes.
        /// WebView2 reloads in place. Otherwise the legacy control navigates to its current
        /// address, or to the printer URL when it has none yet.
        /// </summary>
        private void Refresh()
        {
            try
            {
                _isPageLoaded = false;
                UpdateStatus();
                if (_useWebView2 && _edgeWebView.CoreWebView2 != null)
                {
                    _edgeWebView.Reload();
                    return;
                }

                NavigateWithIe((_webBrowser.Source ?? new Uri(PrinterUrl)).ToString());
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show($"새로고침 실패: {ex.Message}", "오류", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs behind the capture command. It waits for the page, enforces the page limit, reads
        /// metadata, takes a screenshot and appends a numbered PageCaptureInfo. Every failure after
        /// the limit check ends in an error message box instead of an exception.
        /// </summary>
        private async Task CaptureCurrentPageAsync()
        {
            // Waits up to the same 5 second timeout when the flag is not set yet. This covers a
            // click that races a navigation.
            if (!_isPageLoaded && !await WaitForDocumentReadyAsync(FirstPageReadyTimeoutMs))
            {
                WpfMessageBox.Show("페이지 로딩이 완료되지 않았습니다. 잠시 후 다시 시도해 주세요.", "로딩 중",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Checked again here because the command's enabled state can be stale between requery
            // passes.
            if (CapturedPages.Count >= MaxCapturePages)
            {
                WpfMessageBox.Show(
                    $"최대 {MaxCapturePages}장까지만 캡처할 수 있습니다.", 
                    "캡처 제한", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Title and HTML are read before the screenshot, because the legacy capture path
                // resizes the control while it works.
                var (pageTitle, html) = await GetCurrentPageMetadataAsync();
                var webSource = GetActiveBrowserElement();

                var (imageBytes, captureMode) = await CapturePageScreenshotAsync(webSource);
                // An empty image from any path counts as a failure, so no page without a picture
                // is ever added.
                if (captureMode == CaptureMode.Failed || imageBytes.Length == 0)
                {
                    throw new InvalidOperationException("유효한 캡처 이미지를 생성하지 못했습니다.");
                }

                var currentUrl = GetCurrentUrl();

                // PageNumber is one-based and follows the current count, so after two captures the
                // new page gets number 3. RemovePage renumbers later.
                var pageCapture = new PageCaptureInfo
                {
                    PageNumber = CapturedPages.Count + 1,
                    PageTitle = pageTitle,
                    Url = currentUrl,
                    ScreenshotBase64 = Convert.ToBase64String(imageBytes),
                    HtmlContent = html,
                    CapturedAt = DateTime.Now
                };

                // The lambda captures this page instance, so each entry's remove button removes
                // exactly itself.
                pageCapture.RemoveCommand = new RelayCommand(() => RemovePage(pageCapture));

                CapturedPages.Add(pageCapture);
                UpdateStatus();

                var modeLabel = captureMode switch
                {
                    CaptureMode.FullPage => "전체 페이지",
                    CaptureMode.ScreenRegionFallback => "화면 영역 대체",
                    CaptureMode.RenderTargetFallback => "렌더링 대체",
                    _ => "알 수 없음"
                };

                WpfMessageBox.Show(
                    $"✅ '{pageTitle}' 캡처 완료! ({modeLabel})",
                    "캡처 완료",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show($"캡처 실패: {ex.Message}", "오류", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fallback chain used when a full-page capture cannot be made: first copy the control's
        /// on-screen pixels, then render it through WPF. It returns Failed with an empty array only
        /// when both produce nothing.
        /// </summary>
        private (byte[] Data, CaptureMode Mode) CaptureControlScreenshot(FrameworkElement element)
        {
            var screenData = CaptureScreenRegion(element);
            if (screenData.Length > 0)
            {
                return (screenData, CaptureMode.ScreenRegionFallback);
            }

            var renderData = CaptureRenderTargetFallback(element);
            if (renderData.Length > 0)
            {
                return (renderData, CaptureMode.RenderTargetFallback);
            }

            return (Array.Empty<byte>(), CaptureMode.Failed);
        }

        /// <summary>
        /// WebView2 goes to its own path. For the legacy control, the control is temporarily
        /// resized to the document's full size and the document draws itself into a bitmap through
        /// IViewObject. Any problem falls back to CaptureControlScreenshot, and the finally block
        /// always restores the control's size.
        /// </summary>
        private async Task<(byte[] Data, CaptureMode Mode)> CapturePageScreenshotAsync(FrameworkElement element)
        {
            if (_useWebView2)
            {
                return await CaptureWebView2ScreenshotAsync(element);
            }

            var originWidth = _webBrowser.Width;
            var originHeight = _webBrowser.Height;

            try
            {
                // If the document cannot be measured, the control's own size is used, with at
                // least 1 pixel in each direction.
                if (!TryGetDocumentDimensions(out var width, out var height))
                {
                    width = (int)Math.Max(1, element.ActualWidth);
                    height = (int)Math.Max(1, element.ActualHeight);
                }

                // The image is never smaller than the visible control, then it is capped at 4000
                // by 12000. For example, a 1200x800 control showing a 1500x30000 document gives
                // 1500x12000, or 18,000,000 pixels, which is under the limit. A 4000x12000 result
                // is 48,000,000 pixels and takes the fallback.
                width = Math.Max((int)element.ActualWidth, width);
                height = Math.Max((int)element.ActualHeight, height);

                width = Math.Min(4000, width);
                height = Math.Min(12000, height);
                if ((long)width * height > 24_000_000)
                {
                    return CaptureControlScreenshot(element);
                }

                if (width <= 0 || height <= 0)
                {
                    return CaptureControlScreenshot(element);
                }

                // Growing the control to the full document size lets the page lay out completely.
                // The 800 ms delay gives it time to re-render before drawing.
                _webBrowser.Width = width;
                _webBrowser.Height = height;
                _webBrowser.UpdateLayout();
                await Task.Delay(800);

                var document = _webBrowser.Document;
                if (document == null)
                {
                    return CaptureControlScreenshot(element);
                }

                // Casting the COM document object queries it for the interface. Documents that do
                // not support it fall back to an on-screen capture.
                if (document is not IViewObject viewObject)
                {
                    return CaptureControlScreenshot(element);
                }

                byte[] imageData;
                using (var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        // A white background covers any area the page leaves transparent. The
                        // device context is taken from the Graphics object and must be released in
                        // the finally block before the bitmap is used again.
                        graphics.Clear(System.Drawing.Color.White);
                        var hdc = graphics.GetHdc();

                        try
                        {
                            var bounds = new RECT
                            {
                                left = 0,
                                top = 0,
                                right = width,
                                bottom = height
                            };

                            viewObject.Draw(
                                1,
                                -1,
                                IntPtr.Zero,
                                IntPtr.Zero,
                                IntPtr.Zero,
                                hdc,
                                ref bounds,
                                ref bounds,
                                IntPtr.Zero,
                                0);
                        }
                        finally
                        {
                            graphics.ReleaseHdc(hdc);
                        }
                    }

                    using (var stream = new MemoryStream())
                    {
                        // JPEG at quality 90. If no matching codec is found, the default JPEG save
                        // without parameters is used.
                        var encoderParameters = new EncoderParameters(1);
                        encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);

                        var jpgEncoder = ImageCodecInfo.GetImageDecoders().FirstOrDefault(c => c.FormatID == DrawingImageFormat.Jpeg.Guid);
                        if (jpgEncoder != null)
                        {
                            bitmap.Save(stream, jpgEncoder, encoderParameters);
                        }
                        else
                        {
                            bitmap.Save(stream, DrawingImageFormat.Jpeg);
                        }

                        imageData = stream.ToArray();
                    }
                }

                // An empty encode counts as a failure and goes to the fallback instead of
                // reporting FullPage.
                if (imageData.Length == 0)
                {
                    return CaptureControlScreenshot(element);
                }

                return (imageData, CaptureMode.FullPage);
            }
            catch (Exception)
            {
                return CaptureControlScreenshot(element);
            }
            finally
            {
                // Restores the width and height saved before resizing, so the control returns to
                // its original size, including automatic sizing when that was NaN, after success,
                // fallback or exception.
                _webBrowser.Width = originWidth;
                _webBrowser.Height = originHeight;
                _webBrowser.UpdateLayout();
            }
        }

        /// <summary>
        /// Full-page capture through the DevTools protocol. The viewport is emulated at the
        /// measured page size, a JPEG is captured over that clip, and the data field of the reply
        /// is decoded. Each missing or empty step falls back to CaptureControlScreenshot.
        /// </summary>
        private async Task<(byte[] Data, CaptureMode Mode)> CaptureWebView2ScreenshotAsync(FrameworkElement element)
        {
            if (_edgeWebView.CoreWebView2 == null)
            {
                return CaptureControlScreenshot(element);
            }

            try
            {
                // A zero or negative result means measurement failed, so the control's size is
                // used instead.
                var (width, height) = await GetWebView2DocumentDimensionsAsync();
                if (width <= 0 || height <= 0)
                {
                    width = (int)Math.Max(1, element.ActualWidth);
                    height = (int)Math.Max(1, element.ActualHeight);
                }

                // Same clamping as the legacy path: at least the control size, at most 4000x12000,
                // and more than 24,000,000 pixels in total falls back to a control capture.
                width = Math.Max((int)element.ActualWidth, width);
                height = Math.Max((int)element.ActualHeight, height);

                width = Math.Min(4000, width);
                height = Math.Min(12000, height);
                if ((long)width * height > 24_000_000)
                {
                    return CaptureControlScreenshot(element);
                }

                // Serialized with camelCase anonymous members so the JSON keys match the DevTools
                // parameter names. A scale factor of 1 keeps image pixels equal to the measured
                // page size.
                var deviceMetricsOverride = System.Text.Json.JsonSerializer.Serialize(new
                {
                    width,
                    height,
                    deviceScaleFactor = 1,
                    mobile = false
                });

                await _edgeWebView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Emulation.setDeviceMetricsOverride",
                    deviceMetricsOverride);

                // Short pause so the page can re-lay out at the emulated size before the
                // screenshot is taken.
                await Task.Delay(300);

                var captureParameters = System.Text.Json.JsonSerializer.Serialize(new
                {
                    format = "jpeg",
                    quality = 90,
                    fromSurface = true,
                    captureBeyondViewport = true,
                    clip = new
                    {
                        x = 0,
                        y = 0,
                        width,
                        height,
                        scale = 1
                    }
                });

                var captureResult = await _edgeWebView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Page.captureScreenshot",
                    captureParameters);

                // The reply is a JSON object whose data property holds the image as base64. A
                // missing property or blank text falls back.
                using var resultDocument = System.Text.Json.JsonDocument.Parse(captureResult);
                if (!resultDocument.RootElement.TryGetProperty("data", out var dataElement))
                {
                    return CaptureControlScreenshot(element);
                }

                var base64 = dataElement.GetString();
                if (string.IsNullOrWhiteSpace(base64))
                {
                    return CaptureControlScreenshot(element);
                }

                var imageData = Convert.FromBase64String(base64);
                if (imageData.Length == 0)
                {
                    return CaptureControlScreenshot(element);
                }

                return (imageData, CaptureMode.FullPage);
            }
            catch (Exception)
            {
                return CaptureControlScreenshot(element);
            }
            finally
            {
                // Always clears the emulated size so the visible view returns to normal. This runs
                // after the result has been chosen, so a cleanup failure does not replace it.
                try
                {
                    await _edgeWebView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                        "Emulation.clearDeviceMetricsOverride",
                        "{}");
                }
                catch (Exception)
                {
                    // Ignore cleanup failures so the captured image can still be returned.
                }
            }
        }

        /// <summary>
        /// Measures the page in two ways and keeps the larger value on each axis: the DevTools
        /// contentSize, rounded up, and a script that scans the document. Any exception returns (0,
        /// 0), which callers treat as unknown.
        /// </summary>
        private async Task<(int Width, int Height)> GetWebView2DocumentDimensionsAsync()
        {
            if (_edgeWebView.CoreWebView2 == null)
            {
                return (0, 0);
            }

            try
            {
                var layoutMetricsJson = await _edgeWebView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                    "Page.getLayoutMetrics",
                    "{}");

                int width = 0;
                int height = 0;
                using var layoutDocument = System.Text.Json.JsonDocument.Parse(layoutMetricsJson);
                if (layoutDocument.RootElement.TryGetProperty("contentSize", out var contentSizeElement))
                {
                    width = (int)Math.Ceiling(contentSizeElement.GetProperty("width").GetDouble());
                    height = (int)Math.Ceiling(contentSizeElement.GetProperty("height").GetDouble());
                }

                // For the document and for each frame it can open, the script takes the largest
                // body, root-element and window size, then widens it by every element's bounding
                // box plus its scroll size. Frames that cannot be read are skipped. It returns a
                // two-element [width, height] array.
                var script = """
(() => {
const toNumber = value => Number.isFinite(value) ? Math.ceil(value) : 0;
const collect = doc => {
    const body = doc.body || {};
    const element = doc.documentElement || {};
    let width = Math.max(
        body.scrollWidth || 0,
        element.scrollWidth || 0,
        body.offsetWidth || 0,
        element.offsetWidth || 0,
        body.clientWidth || 0,
        element.clientWidth || 0,
        doc.defaultView ? doc.defaultView.innerWidth || 0 : 0);
    let height = Math.max(
        body.scrollHeight || 0,
        element.scrollHeight || 0,
        body.offsetHeight || 0,
        element.offsetHeight || 0,
        body.clientHeight || 0,
        element.clientHeight || 0,
        doc.defaultView ? doc.defaultView.innerHeight || 0 : 0);

    for (const node of Array.from(doc.querySelectorAll('*'))) {
        const rect = node.getBoundingClientRect();
        const scrollWidth = Math.max(node.scrollWidth || 0, node.offsetWidth || 0, node.clientWidth || 0);
        const scrollHeight = Math.max(node.scrollHeight || 0, node.offsetHeight || 0, node.clientHeight || 0);
        width = Math.max(width, toNumber(rect.left + scrollWidth), toNumber(rect.right));
        height = Math.max(height, toNumber(rect.top + scrollHeight), toNumber(rect.bottom));
    }

    for (const frame of Array.from(doc.querySelectorAll('frame, iframe'))) {
        try {
            const frameDoc = frame.contentDocument;
            if (!frameDoc) continue;
            const frameRect = frame.getBoundingClientRect();
            const frameSize = collect(frameDoc);
            width = Math.max(width, toNumber(frameRect.left + frameSize[0]));
            height = Math.max(height, toNumber(frameRect.top + frameSize[1]));
        } catch {
        }
    }

    return [width, height];
};
return collect(document);
})();
""";

                // ExecuteScriptAsync returns the script's value as JSON text, so the array is
                // parsed back here. Any other shape keeps only the DevTools measurement.
                var scriptResult = await _edgeWebView.CoreWebView2.ExecuteScriptAsync(script);
                using var document = System.Text.Json.JsonDocument.Parse(scriptResult);
                if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array &&
                    document.RootElement.GetArrayLength() >= 2)
                {
                    var scriptWidth = document.RootElement[0].GetInt32();
                    var scriptHeight = document.RootElement[1].GetInt32();
                    return (Math.Max(width, scriptWidth), Math.Max(height, scriptHeight));
                }
                return (width, height);
            }
            catch (Exception)
            {
                return (0, 0);
            }
        }

        /// <summary>
        /// Converts whatever the dynamic COM property returned into an int. Null gives 0. Floating
        /// values are rounded with the default midpoint-to-even rule, so 12.5 becomes 12 and 13.5
        /// becomes 14. Other types go through their text, and anything unparsable or throwing gives
        /// 0.
        /// </summary>
        private static int ToIntSafe(object? value)
        {
            try
            {
                return value switch
                {
                    null => 0,
                    int i => i,
                    long l => (int)l,
                    short s => s,
                    double d => (int)Math.Round(d),
                    float f => (int)Math.Round(f),
                    decimal dec => (int)Math.Round(dec),
                    _ => int.TryParse(value.ToString(), out var parsed) ? parsed : 0
                };
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 0 for no arguments, so an empty measurement reads as zero size.
        /// </summary>
        private static int MaxOf(params int[] values)
        {
            return values.Length == 0 ? 0 : values.Max();
        }

        /// <summary>
        /// Measures the legacy document through late-bound COM calls. It takes the largest of the
        /// body and root-element scroll, offset and client sizes, then considers frames. It returns
        /// true only when both results are positive, and any failure returns false with zeros.
        /// </summary>
        private bool TryGetDocumentDimensions(out int width, out int height)
        {
            width = 0;
            height = 0;

            try
            {
                if (_webBrowser.Document == null)
                {
                    return false;
                }

                dynamic document = _webBrowser.Document;

                var body = document.body;
                var documentElement = document.documentElement;

                int scrollWidth = MaxOf(
                    ToIntSafe(body?.scrollWidth),
                    ToIntSafe(documentElement?.scrollWidth),
                    ToIntSafe(body?.offsetWidth),
                    ToIntSafe(documentElement?.offsetWidth),
                    ToIntSafe(body?.clientWidth),
                    ToIntSafe(documentElement?.clientWidth));
                int scrollHeight = MaxOf(
                    ToIntSafe(body?.scrollHeight),
                    ToIntSafe(documentElement?.scrollHeight),
                    ToIntSafe(body?.offsetHeight),
                    ToIntSafe(documentElement?.offsetHeight),
                    ToIntSafe(body?.clientHeight),
                    ToIntSafe(documentElement?.clientHeight));
                // Frame widths use the widest frame, while frame heights are added together. For
                // example, frames 600 and 900 high give 1500, which replaces the main height only
                // if it is larger. An error while reading frames keeps the main document's
                // measurement.
                try
                {
                    var frames = document.frames;
                    int frameCount = ToIntSafe(frames?.length);
                    if (frameCount > 0)
                    {
                        var frameWidth = 0;
                        var frameHeight = 0;

                        for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
                        {
                            // A frame whose document cannot be reached is skipped, and the
                            // remaining frames are still measured.
                            var frame = frames.item(frameIndex);
                            var frameDocument = frame?.document;
                            if (frameDocument == null)
                            {
                                continue;
                            }

                            var frameBody = frameDocument.body;
                            var frameDocumentElement = frameDocument.documentElement;

                            int frameScrollWidth = MaxOf(
                                ToIntSafe(frameBody?.scrollWidth),
                                ToIntSafe(frameDocumentElement?.scrollWidth));
                            int frameScrollHeight = MaxOf(
                                ToIntSafe(frameBody?.scrollHeight),
                                ToIntSafe(frameDocumentElement?.scrollHeight));

                            frameWidth = Math.Max(frameWidth, frameScrollWidth);
                            frameHeight += frameScrollHeight;
                        }

                        if (frameHeight > scrollHeight)
                        {
                            scrollHeight = frameHeight;
                        }

                        if (frameWidth > scrollWidth)
                        {
                            scrollWidth = frameWidth;
                        }
                    }
                }
                catch
                {
                    // ignore frame measurement issues
                }
                width = scrollWidth;
                height = scrollHeight;

                return width > 0 && height > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the screen pixels under the control, so the image shows exactly what is visible
        /// there. The size is rounded up and at least 1, so 800.4 becomes 801. A control that has
        /// no size yet, or any error, gives an empty array, which tells the caller to try the next
        /// method.
        /// </summary>
        private byte[] CaptureScreenRegion(FrameworkElement element)
        {
            try
            {
                var width = element.ActualWidth;
                var height = element.ActualHeight;
                if (width <= 0 || height <= 0)
                {
                    return Array.Empty<byte>();
                }

                var pixelWidth = Math.Max(1, (int)Math.Ceiling(width));
                var pixelHeight = Math.Max(1, (int)Math.Ceiling(height));
                // PointToScreen converts the control's top-left corner to screen coordinates,
                // which is the origin for CopyFromScreen.
                var topLeft = element.PointToScreen(new System.Windows.Point(0, 0));

                using var bitmap = new Bitmap(pixelWidth, pixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(
                        (int)topLeft.X,
                        (int)topLeft.Y,
                        0,
                        0,
                        new System.Drawing.Size(pixelWidth, pixelHeight),
                        CopyPixelOperation.SourceCopy);
                }

                using var stream = new MemoryStream();
                bitmap.Save(stream, DrawingImageFormat.Jpeg);
                return stream.ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Last fallback: renders the control's WPF visual at 96 DPI into a bitmap and encodes it
        /// as JPEG at quality 80. A control with no size, or any error, gives an empty array, which
        /// the caller turns into Failed.
        /// </summary>
        private byte[] CaptureRenderTargetFallback(FrameworkElement element)
        {
            try
            {
                var width = element.ActualWidth;
                var height = element.ActualHeight;
                if (width <= 0 || height <= 0)
                {
                    return Array.Empty<byte>();
                }

                var renderBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)width,
                    (int)height,
                    96,
                    96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                renderBitmap.Render(element);

                var jpegEncoder = new System.Windows.Media.Imaging.JpegBitmapEncoder
                {
                    QualityLevel = 80
                };
                jpegEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderBitmap));

                using var stream = new MemoryStream();
                jpegEncoder.Save(stream);
                return stream.ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Exactly one control is visible at a time, chosen by the active-engine flag. The status
        /// text is refreshed with it because its wording depends on that flag.
        /// </summary>
        private void ApplyBrowserVisibility()
        {
            _edgeWebView.Visibility = _useWebView2
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            _webBrowser.Visibility = _useWebView2
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            OnPropertyChanged(nameof(BrowserEngineStatus));
        }

        /// <summary>
        /// Sets up WebView2 once, then navigates to the printer. The user data folder sits under
        /// local application data, and CreateDirectory does nothing if the folder already exists.
        /// On any exception, the exception type name is stored as the fallback reason and false is
        /// returned, so the caller can switch engines.
        /// </summary>
        private async Task<bool> TryInitializeWebView2AndNavigateAsync()
        {
            try
            {
                if (!_isWebView2Configured)
                {
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    var userDataFolder = Path.Combine(localAppData, "BRIRETO", WebView2UserDataFolderName);
                    Directory.CreateDirectory(userDataFolder);

                    var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder: null,
                        userDataFolder: userDataFolder);

                    await _edgeWebView.EnsureCoreWebView2Async(environment);
                    // Subscribed only inside the one-time setup, so repeated initialization never
                    // attaches the handler twice.
                    _edgeWebView.CoreWebView2.ServerCertificateErrorDetected += EdgeWebView_ServerCertificateErrorDetected;
                    _isWebView2Configured = true;
                    OnPropertyChanged(nameof(BrowserEngineStatus));
                }

                _edgeWebView.CoreWebView2.Navigate(PrinterUrl);
                return true;
            }
            catch (Exception ex)
            {
                _webView2UnavailableReason = $"초기화 실패: {ex.GetType().Name}";
                _isBrowserEngineDetectionCompleted = true;
                ApplyBrowserVisibility();
                return false;
            }
        }

        /// <summary>
        /// Certificate errors are accepted only when the request's host equals the printer IP,
        /// ignoring case. Every other host, and any address that cannot be parsed, is cancelled.
        /// </summary>
        private void EdgeWebView_ServerCertificateErrorDetected(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            if (Uri.TryCreate(e.RequestUri, UriKind.Absolute, out var uri) &&
                string.Equals(uri.Host, _printerInfo.IP, StringComparison.OrdinalIgnoreCase))
            {
                e.Action = Microsoft.Web.WebView2.Core.CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                return;
            }

            e.Action = Microsoft.Web.WebView2.Core.CoreWebView2ServerCertificateErrorAction.Cancel;
        }

        /// <summary>
        /// Records the target before navigating, so GetCurrentUrl has a value even before the
        /// control reports its Source.
        /// </summary>
        private void NavigateWithIe(string url) 
        { 
            _currentUrl = url; 
            _webBrowser.Navigate(url); 
        }

        private FrameworkElement GetActiveBrowserElement()
        {
            return _useWebView2 ? _edgeWebView : _webBrowser;
        }

        /// <summary>
        /// Prefers the active control's Source, then the last tracked address, then the printer
        /// address.
        /// </summary>
        private string GetCurrentUrl()
        {
            if (_useWebView2)
            {
                return _edgeWebView.Source?.ToString() ?? _currentUrl ?? PrinterUrl;
            }

            return _webBrowser.Source?.ToString() ?? _currentUrl ?? PrinterUrl;
        }

        /// <summary>
        /// WebView2 reads title and outer HTML through scripts, and a blank title becomes a
        /// numbered page label. The legacy path reads the document through late-bound COM. A
        /// missing document keeps the unknown-page label and empty HTML, and only a null title gets
        /// the numbered label.
        /// </summary>
        private async Task<(string Title, string Html)> GetCurrentPageMetadataAsync()
        {
            if (_useWebView2 && _edgeWebView.CoreWebView2 != null)
            {
                var title = await ExecuteWebView2StringScriptAsync("document.title || '';");
                var html = await ExecuteWebView2StringScriptAsync("document.documentElement ? document.documentElement.outerHTML : '';");
                return (string.IsNullOrWhiteSpace(title) ? $"페이지 {CapturedPages.Count + 1}" : title, html);
            }

            var pageTitle = "알 수 없는 페이지";
            var htmlContent = string.Empty;

            dynamic document = _webBrowser.Document;
            if (document != null)
            {
                pageTitle = (string)(document.title ?? $"페이지 {CapturedPages.Count + 1}");
                var documentElement = document.documentElement;
                htmlContent = (string)(documentElement?.outerHTML ?? string.Empty);
            }

            return (pageTitle, htmlContent);
        }

        /// <summary>
        /// The script result comes back as JSON, so a string is deserialized from it. A result that
        /// is not a string, or a script error, gives an empty string instead of throwing.
        /// </summary>
        private async Task<string> ExecuteWebView2StringScriptAsync(string script)
        {
            try
            {
                var rawResult = await _edgeWebView.ExecuteScriptAsync(script);
                return System.Text.Json.JsonSerializer.Deserialize<string>(rawResult) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Polls every 200 ms until the deadline and then checks once more, so a 5000 ms timeout
        /// means about 25 checks. Cancelling the token makes Task.Delay throw instead of returning
        /// false.
        /// </summary>
        private async Task<bool> WaitForDocumentReadyAsync(int timeoutMs, CancellationToken cancellationToken = default)
        {
            var timeoutAt = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < timeoutAt)
            {
                if (IsDocumentReady())
                {
                    return true;
                }

                await Task.Delay(200, cancellationToken);
            }

            return IsDocumentReady();
        }

        /// <summary>
        /// WebView2 relies only on the navigation flag. The legacy engine requires the document's
        /// readyState to be complete, and falls back to the flag when there is no document or the
        /// COM call fails.
        /// </summary>
        private bool IsDocumentReady()
        {
            if (_useWebView2)
            {
                return _isPageLoaded;
            }

            try
            {
                var document = _webBrowser.Document;
                if (document == null)
                {
                    return _isPageLoaded;
                }

                dynamic dynamicDocument = document;
                var readyState = dynamicDocument.readyState as string ?? string.Empty;
                return string.Equals(readyState, "complete", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return _isPageLoaded;
            }
        }

        /// <summary>
        /// A new navigation clears the loaded flag so capture waits for it. A null target keeps the
        /// previous address.
        /// </summary>
        private void WebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            _isPageLoaded = false;
            _currentUrl = e.Uri?.ToString() ?? _currentUrl;
            UpdateStatus();
        }

        /// <summary>
        /// Async void event handler: marks the page loaded, then may raise FirstPageReady after the
        /// document confirms it is ready.
        /// </summary>
        private async void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            _isPageLoaded = true;
            UpdateStatus();
            await TryRaiseFirstPageReadyAsync();
        }

        private void EdgeWebView_NavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            _isPageLoaded = false;
            _currentUrl = e.Uri;
            UpdateStatus();
        }

        /// <summary>
        /// A failed navigation leaves the loaded flag false, so capture stays disabled and
        /// FirstPageReady is not attempted.
        /// </summary>
        private async void EdgeWebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            _isPageLoaded = e.IsSuccess;
            _currentUrl = GetCurrentUrl();
            UpdateStatus();

            if (_isPageLoaded)
            {
                await TryRaiseFirstPageReadyAsync();
            }
        }

        /// <summary>
        /// The flags are checked before and after the wait, because another load event can run
        /// during the await and raise the event first. This keeps FirstPageReady to a single
        /// firing, and nothing is raised if the page never becomes ready in time.
        /// </summary>
        private async Task TryRaiseFirstPageReadyAsync()
        {
            if (!_isWaitingForFirstPageReady || _hasRaisedFirstPageReady)
            {
                return;
            }

            var firstPageReady = await WaitForDocumentReadyAsync(FirstPageReadyTimeoutMs);
            if (!_isWaitingForFirstPageReady || _hasRaisedFirstPageReady || !firstPageReady)
            {
                return;
            }

            _hasRaisedFirstPageReady = true;
            _isWaitingForFirstPageReady = false;
            FirstPageReady?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes the page, then renumbers the rest from 1 to keep numbering contiguous. For
        /// example, removing page 2 of 3 makes the old page 3 become page 2.
        /// </summary>
        private void RemovePage(PageCaptureInfo page)
        {
            CapturedPages.Remove(page);
            for (int i = 0; i < CapturedPages.Count; i++)
            {
                CapturedPages[i].PageNumber = i + 1;
            }
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Raises change notifications for every derived property, because they all depend on
            // the page count or the loaded flag.
            OnPropertyChanged(nameof(HasCapturedPages));
            OnPropertyChanged(nameof(CanCapture));
            OnPropertyChanged(nameof(CaptureStatusMessage));
            OnPropertyChanged(nameof(BrowserEngineStatus));

            // 예약된 다시 검색
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Nothing happens without pages or without a Yes answer. On Yes, subscribers get a copied
        /// list, so later changes to CapturedPages do not affect it, and then the window is asked
        /// to close.
        /// </summary>
        private async Task SubmitAllPagesAsync()
        {
            if (!HasCapturedPages)
            {
                return;
            }

            var result = WpfMessageBox.Show(
                $"캡처한 {CapturedPages.Count}개 페이지를 서버에 제출하시겠습니까?",
                "제출 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // If a CaptureCompleted handler throws, RequestClose is skipped and the error is
                // shown instead, so the window stays open with its pages.
                CaptureCompleted?.Invoke(this, CapturedPages.ToList());
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show($"완료 처리 중 오류 발생:\n{ex.Message}", "오류", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            await Task.CompletedTask;
        }
    }
}
