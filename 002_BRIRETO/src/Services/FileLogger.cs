/*
 * Appends timestamped lines to a date-named debug file in a Logs folder beside the executable, but
 * only while IsEnabled is true, and it starts false. Writes go through one lock so lines from
 * different threads do not interleave. Every I/O failure is swallowed so logging cannot stop the
 * app. Helpers expose the paths, open the folder in Explorer and delete log files older than seven
 * days.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace BRIRETO.Services
{
    /// <summary>
    /// 파일 기반 로깅 시스템
    /// </summary>
    public static class FileLogger
    {
        private static readonly string LogDirectory;
        private static readonly string LogFilePath;
        private static readonly object _lock = new object();
        /// <summary>
        /// Read on every Log call, so flipping it through IsEnabled takes effect from the next
        /// message.
        /// </summary>
        private static bool _isEnabled;

        public static bool IsEnabled
        {
            get => _isEnabled;
            set => _isEnabled = value;
        }

        static FileLogger()
        {
            // 실행 파일과 같은 위치에 Logs 폴더 생성
            LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            // The date in the file name is fixed when the class is first used, so a session
            // running past midnight keeps writing to the file of its start day.
            LogFilePath = Path.Combine(LogDirectory, $"BRIRETO_Debug_{DateTime.Now:yyyyMMdd}.log");
            _isEnabled = IsDefaultEnabledByBuild();

            try
            {
                // With logging off, the constructor returns before creating the Logs folder or
                // writing the header lines.
                if (!_isEnabled)
                {
                    return;
                }

                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // 초기화 메시지
                Log("===== BRIRETO 로그 시작 =====");
                Log($"로그 경로: {LogFilePath}");
                Log($"실행 파일 위치: {AppDomain.CurrentDomain.BaseDirectory}");
                Log($"애플리케이션 시작 시간: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            }
            catch
            {
                // 로그 초기화 실패 시 조용히 무시
            }
        }

        private static bool IsDefaultEnabledByBuild()
        {
            // GitHub Rules.md 3-1 성능/비용 정책:
            // 에이전트 파일 로깅은 기본 OFF(옵트인). 디버깅 시 FileLogger.IsEnabled=true 명시.
            return false;
        }

        /// <summary>
        /// 로그 메시지 기록
        /// </summary>
        public static void Log(string message)
        {
            if (!_isEnabled)
            {
                return;
            }

            try
            {
                // The lock serializes appends; each call opens, appends to and closes the file. The
                // folder is made here too, since logging may be switched on after startup.
                lock (_lock)
                {
                    Directory.CreateDirectory(LogDirectory);
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    var logMessage = $"[{timestamp}] {message}";

                    // 파일에 쓰기
                    File.AppendAllText(LogFilePath, logMessage + Environment.NewLine);
                }
            }
            catch
            {
                // 로그 쓰기 실패 시 조용히 무시 (앱이 계속 실행되도록)
            }
        }

        /// <summary>
        /// 예외 로그
        /// </summary>
        public static void LogException(string context, Exception ex)
        {
            if (!_isEnabled)
            {
                return;
            }

            try
            {
                lock (_lock)
                {
                    // The outer lock keeps these lines together against other threads, and
                    // re-entering it inside Log is allowed because C# locks are reentrant for the
                    // owning thread. Only the first inner exception's message is written.
                    Log($"? 예외 발생 - {context}");
                    Log($"   예외 타입: {ex.GetType().Name}");
                    Log($"   메시지: {ex.Message}");
                    Log($"   StackTrace: {ex.StackTrace}");
                    if (ex.InnerException != null)
                    {
                        Log($"   내부 예외: {ex.InnerException.Message}");
                    }
                }
            }
            catch
            {
                // 로그 쓰기 실패 시 조용히 무시
            }
        }

        /// <summary>
        /// 로그 파일 경로 반환
        /// </summary>
        public static string GetLogFilePath() => LogFilePath;

        /// <summary>
        /// 로그 디렉토리 경로 반환
        /// </summary>
        public static string GetLogDirectory() => LogDirectory;

        /// <summary>
        /// 로그 디렉토리 열기
        /// </summary>
        public static void OpenLogDirectory()
        {
            try
            {
                // Explorer is started only when the folder exists; if logging was never enabled,
                // the folder may never have been created.
                if (Directory.Exists(LogDirectory))
                {
                    Process.Start("explorer.exe", LogDirectory);
                }
            }
            catch
            {
                // 폴더 열기 실패 시 조용히 무시
            }
        }

        /// <summary>
        /// 오래된 로그 파일 정리 (7일 이상)
        /// </summary>
        public static void CleanOldLogs()
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                    return;

                // The pattern matches only this logger's file names, so other files in the folder
                // are left alone.
                var files = Directory.GetFiles(LogDirectory, "BRIRETO_Debug_*.log");
                var cutoffDate = DateTime.Now.AddDays(-7);

                // An exception on any file ends the loop, leaving the remaining files for a later
                // call.
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    // Age is judged by creation time: a file created more than seven days (7 × 24
                    // h) before now is deleted, and the deletion is logged to the current file.
                    if (fileInfo.CreationTime < cutoffDate)
                    {
                        File.Delete(file);
                        Log($"오래된 로그 파일 삭제: {fileInfo.Name}");
                    }
                }
            }
            catch
            {
                // 로그 정리 실패 시 조용히 무시
            }
        }
    }
}
