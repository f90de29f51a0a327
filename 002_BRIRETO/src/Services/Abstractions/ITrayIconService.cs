/*
 * The tray icon as the app uses it: Initialize shows it, TrayIconDoubleClick and
 * TrayMenuItemClick ("Open", "CollectNow", "Exit") report the user's actions, and balloon tips
 * show notices. TrayIconService implements it with a Windows Forms NotifyIcon.
 */
using System;

namespace BRIRETO.Services.Abstractions
{
    /// <summary>
    /// 트레이 아이콘 서비스 인터페이스
    /// </summary>
    public interface ITrayIconService
    {
        bool IsVisible { get; set; }
        string ToolTipText { get; set; }

        event EventHandler? TrayIconDoubleClick;
        event EventHandler<TrayMenuEventArgs>? TrayMenuItemClick;

        void Initialize();
        void ShowBalloonTip(string title, string message, int timeout = 3000);
    }
}
