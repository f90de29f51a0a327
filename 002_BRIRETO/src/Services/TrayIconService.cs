/*
 * Wraps a Windows Forms NotifyIcon so the rest of the program can show a tray icon, react to a
 * double-click and three menu commands, and show balloon tips without handling WinForms types.
 * Initialize must run before anything appears. Until then IsVisible reads false, setters only
 * store text, and ShowBalloonTip does nothing. Double-clicks and menu clicks are forwarded as
 * events. The menu events carry the command strings "Open", "CollectNow" and "Exit", which
 * subscribers must match exactly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BRIRETO.Services.Abstractions;

namespace BRIRETO.Services
{
    public class TrayIconService : ITrayIconService, IDisposable
    {
        /// <summary>
        /// Null until Initialize succeeds and again after Dispose; every member checks it before
        /// use.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        private ContextMenuStrip? _contextMenu;
        /// <summary>
        /// Kept separately so a tooltip set before Initialize is applied when the icon is created.
        /// </summary>
        private string _toolTipText = "BRIRETO - 프린터 카운터 수집";
        private bool _disposed;

        /// <summary>트레이 아이콘 표시 여부</summary>
        public bool IsVisible
        {
            get => _notifyIcon?.Visible ?? false;
            set
            {
                if (_notifyIcon != null)
                    _notifyIcon.Visible = value;
            }
        }

        /// <summary>ToolTip 텍스트</summary>
        public string ToolTipText
        {
            get => _toolTipText;
            set
            {
                _toolTipText = value;
                if (_notifyIcon != null)
                    _notifyIcon.Text = value;
            }
        }

        public event EventHandler? TrayIconDoubleClick;
        public event EventHandler<TrayMenuEventArgs>? TrayMenuItemClick;

        /// <summary>
        /// NotifyIcon 초기화
        /// </summary>
        public void Initialize()
        {
            // Repeated calls are ignored once the icon exists.
            if (_notifyIcon != null) return;

            try
            {
                _notifyIcon = new NotifyIcon();
                
                // 실행 파일 아이콘 로드
                try
                {
                    // Uses the running executable's icon. Falls back to the stock application icon
                    // when extraction returns null or throws.
                    _notifyIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) 
                                       ?? SystemIcons.Application;
                }
                catch
                {
                    // ExtractAssociatedIcon 실패 시 시스템 기본 아이콘 사용
                    _notifyIcon.Icon = SystemIcons.Application;
                }
                
                _notifyIcon.Text = _toolTipText;
                // The icon shows as soon as it is created, before the context menu is attached.
                _notifyIcon.Visible = true;

                // 더블클릭 이벤트
                _notifyIcon.DoubleClick += (s, e) => 
                {
                    // Raised with this service as sender and empty args; the click position is not
                    // passed on.
                    TrayIconDoubleClick?.Invoke(this, EventArgs.Empty);
                };

                // 컨텍스트 메뉴 생성
                CreateContextMenu();
            }
            catch (Exception)
            {
                // 예외 무시
            }
        }

        /// <summary>
        /// 풍선 툴팁 표시
        /// </summary>
        public void ShowBalloonTip(string title, string message, int timeout = 3000)
        {
            if (_notifyIcon == null) return;

            try
            {
                _notifyIcon.BalloonTipTitle = title;
                _notifyIcon.BalloonTipText = message;
                _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                // The timeout goes straight to NotifyIcon. Failures are swallowed so a
                // notification never throws to the caller.
                _notifyIcon.ShowBalloonTip(timeout);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 컨텍스트 메뉴 생성
        /// </summary>
        private void CreateContextMenu()
        {
            // Each item only raises TrayMenuItemClick with its command string. Opening windows,
            // collecting and exiting are left to subscribers.
            _contextMenu = new ContextMenuStrip();

            // 열기
            var openItem = new ToolStripMenuItem("열기");
            openItem.Click += (s, e) => 
            {
                TrayMenuItemClick?.Invoke(this, new TrayMenuEventArgs("Open"));
            };
            _contextMenu.Items.Add(openItem);

            _contextMenu.Items.Add(new ToolStripSeparator());

            // 지금 수집
            var collectItem = new ToolStripMenuItem("지금 수집");
            collectItem.Click += (s, e) => 
            {
                TrayMenuItemClick?.Invoke(this, new TrayMenuEventArgs("CollectNow"));
            };
            _contextMenu.Items.Add(collectItem);

            _contextMenu.Items.Add(new ToolStripSeparator());

            // 종료
            var exitItem = new ToolStripMenuItem("종료");
            exitItem.Click += (s, e) => 
            {
                TrayMenuItemClick?.Invoke(this, new TrayMenuEventArgs("Exit"));
            };
            _contextMenu.Items.Add(exitItem);

            if (_notifyIcon != null)
                _notifyIcon.ContextMenuStrip = _contextMenu;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag turns repeated Dispose calls into no-ops.
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_notifyIcon != null)
                    {
                        // Hidden before disposal so the icon leaves the tray at once.
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _notifyIcon = null;
                    }

                    _contextMenu?.Dispose();
                    _contextMenu = null;
                }

                _disposed = true;
            }
        }
    }
}
