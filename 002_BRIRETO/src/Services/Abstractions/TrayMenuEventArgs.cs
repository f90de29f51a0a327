/*
 * Passes the name of the chosen tray menu item to handlers. The name is stored as given and cannot
 * change.
 */
using System;

namespace BRIRETO.Services.Abstractions
{
    /// <summary>
    /// 트레이 메뉴 이벤트 인자
    /// </summary>
    public class TrayMenuEventArgs : EventArgs
    {
        /// <summary>
        /// 메뉴 항목명
        /// </summary>
        public string MenuItemName { get; }

        public TrayMenuEventArgs(string menuItemName)
        {
            MenuItemName = menuItemName;
        }
    }
}
