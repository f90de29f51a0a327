using System;
using BRIRETO.Services.Abstractions;
using BRIRETO.Models;

namespace BRIRETO.Services
{
    /// <summary>
    /// 로그인 세션을 전역으로 관리하는 싱글톤 클래스
    /// 앱 전체에서 일관된 세션 관리를 보장합니다.
    /// </summary>
    public class SessionManager
    {
        private static readonly Lazy<SessionManager> _instance = new Lazy<SessionManager>(() => new SessionManager());
        private readonly object _lock = new object();
        private LoginSession? _currentSession;
        private bool _hasLoggedNoSessionState;

        /// <summary>
        /// 세션 만료 타임아웃 (분)
        /// </summary>
        public const int SessionTimeoutMinutes = 30;

        /// <summary>
        /// SessionManager의 인스턴스를 가져옵니다.
        /// </summary>
        public static SessionManager Instance => _instance.Value;

        /// <summary>
        /// private 생성자로 외부에서 인스턴스 생성 방지
        /// </summary>
        private SessionManager()
        {
        }

        /// <summary>
        /// 세션이 변경되면 발생하는 이벤트입니다.
        /// (로그인, 로그아웃 기타 세션 상태 변경)
        /// </summary>
        public event EventHandler<SessionChangedEventArgs>? SessionChanged;

        /// <summary>
        /// 로그인 성공 시 세션을 저장합니다
        /// </summary>
        /// <param name="loginResponse">로그인 응답 데이터</param>
        public void SaveSession(LoginResponse loginResponse)
        {
            lock (_lock)
            {
                _currentSession = new LoginSession
                {
                    MemberId = loginResponse.MemberId ?? 0,
                    MemberName = loginResponse.MemberName ?? string.Empty,
                    Email = loginResponse.Email ?? string.Empty,
                    Role = loginResponse.Role ?? string.Empty,
                    Token = loginResponse.Token,
                    CurrentPrinterCount = loginResponse.CurrentPrinterCount,
                    MaxPrinters = loginResponse.MaxPrinters,
                    IsSubscriptionActive = loginResponse.IsSubscriptionActive,
                    LoginTime = DateTime.Now,
                    ExpiresAt = DateTime.Now.AddMinutes(SessionTimeoutMinutes)
                };

                OnSessionChanged(_currentSession);
            }
        }

        /// <summary>
        /// 현재 세션을 가져옵니다
        /// </summary>
        /// <returns>현재 세션, 유효하지 않으면 null</returns>
        public LoginSession? GetCurrentSession()
        {
            lock (_lock)
            {
                // 세션이 없음
                if (_currentSession == null)
                {
                    if (!_hasLoggedNoSessionState)
                    {
                        _hasLoggedNoSessionState = true;
                    }

                    return null;
                }

                // 세션이 만료됨
                if (!_currentSession.IsValid())
                {
                    _currentSession = null;
                    _hasLoggedNoSessionState = false;
                    OnSessionChanged(null);
                    return null;
                }

                _hasLoggedNoSessionState = false;
                return _currentSession;
            }
        }

        /// <summary>
        /// 세션을 연장합니다 (사용자 활동 시 호출)
        /// </summary>
        public void ExtendSession()
        {
            lock (_lock)
            {
                if (_currentSession != null && _currentSession.IsValid())
                {
                    _currentSession.ExpiresAt = DateTime.Now.AddMinutes(SessionTimeoutMinutes);
                }
            }
        }

        /// <summary>
        /// 세션이 유효한지 확인합니다
        /// </summary>
        /// <returns>유효하면 true</returns>
        public bool IsSessionValid()
        {
            return GetCurrentSession() != null;
        }

        /// <summary>
        /// 세션을 클리어합니다 (로그아웃)
        /// </summary>
        public void ClearSession()
        {
            lock (_lock)
            {
                _currentSession = null;
                OnSessionChanged(null);
            }
        }

        /// <summary>
        /// 현재 세션을 LoginResponse 형태로 반환합니다
        /// </summary>
        /// <returns>현재 세션을 LoginResponse로 변환한 결과</returns>
        public LoginResponse? GetSessionAsLoginResponse()
        {
            var session = GetCurrentSession();

            if (session == null)
            {
                return null;
            }

            return new LoginResponse
            {
                Success = true,
                Message = "저장된 세션 사용",
                MemberId = session.MemberId,
                MemberName = session.MemberName,
                Email = session.Email,
                Token = session.Token,
                Role = session.Role,
                CurrentPrinterCount = session.CurrentPrinterCount,
                MaxPrinters = session.MaxPrinters,
                IsSubscriptionActive = session.IsSubscriptionActive
            };
        }

        /// <summary>
        /// _currentSession 상태 변경 시 이벤트를 발행합니다.
        /// </summary>
        /// <param name="session">변경된 세션 (null이면 로그아웃 또는 만료)</param>
        private void OnSessionChanged(LoginSession? session)
        {
            SessionChanged?.Invoke(this, new SessionChangedEventArgs(
                session != null,
                session?.MemberId,
                session?.MemberName));
        }
    }
}
