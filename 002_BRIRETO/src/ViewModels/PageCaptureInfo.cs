/*
 * One page captured in the web capture window: its number in the list, title, URL, JPEG screenshot
 * as Base64, HTML and capture time, with the command that removes it from the list. PageNumber
 * raises a change notification, because removing a page renumbers the pages after it.
 */
using System;
using BRIRETO.Infrastructure;

namespace BRIRETO.ViewModels
{
    /// <summary>
    /// 캡처된 웹 페이지 정보
    /// </summary>
    public class PageCaptureInfo : ViewModelBase
    {
        private int _pageNumber;
        public int PageNumber
        {
            get => _pageNumber;
            set => SetProperty(ref _pageNumber, value);
        }

        public string PageTitle { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string ScreenshotBase64 { get; set; } = string.Empty;
        public string HtmlContent { get; set; } = string.Empty;
        public DateTime CapturedAt { get; set; }

        public RelayCommand? RemoveCommand { get; set; }
    }
}
