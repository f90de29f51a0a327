/*
 * Registers the program to start with Windows through a value named BRIRETO under the current
 * user's Run key (HKCU\Software\Microsoft\Windows\CurrentVersion\Run), holding the quoted path of
 * the running executable. Registry errors reach the caller as exceptions.
 */
using Microsoft.Win32;

namespace BRIRETO.Helpers
{
    /// <summary>
    /// Windows 시작 프로그램 등록 관리
    /// </summary>
    public static class StartupManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "BRIRETO";

        /// <summary>
        /// 시작 프로그램 등록 여부
        /// </summary>
        public static bool IsRegistered()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            return key?.GetValue(AppName) != null;
        }

        /// <summary>
        /// 시작 프로그램 등록 (Run 키가 없거나 실행 파일 경로를 모르면 false)
        /// </summary>
        public static bool Register()
        {
            var exePath = System.Environment.ProcessPath;
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key == null || string.IsNullOrEmpty(exePath))
            {
                return false;
            }

            key.SetValue(AppName, $"\"{exePath}\"");
            return true;
        }

        /// <summary>
        /// 시작 프로그램 해제 (Run 키가 없으면 false)
        /// </summary>
        public static bool Unregister()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key == null)
            {
                return false;
            }

            key.DeleteValue(AppName, false);
            return true;
        }
    }
}
