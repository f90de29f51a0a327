/*
 * Exposes the SessionManager singleton through ISessionService and keeps no state of its own. Each
 * property read goes through GetCurrentSession, which can clear an expired session and raise
 * SessionChanged along the way. The event accessors forward directly to the singleton's event, so
 * subscribers attach there.
 */
using System;
using BRIRETO.Services.Abstractions;

namespace BRIRETO.Services
{
    public class SessionService : ISessionService
    {
        /// <summary>
        /// Each property is a separate lookup, so reading several in a row can straddle an expiry
        /// and mix values with nulls.
        /// </summary>
        public bool IsLoggedIn => SessionManager.Instance.IsSessionValid();
        public int? CurrentMemberId => SessionManager.Instance.GetCurrentSession()?.MemberId;
        public string? CurrentMemberName => SessionManager.Instance.GetCurrentSession()?.MemberName;
        public string? Token => SessionManager.Instance.GetCurrentSession()?.Token;

        public event EventHandler<SessionChangedEventArgs>? SessionChanged
        {
            add { SessionManager.Instance.SessionChanged += value; }
            remove { SessionManager.Instance.SessionChanged -= value; }
        }

        /// <summary>
        /// Intentionally empty.
        /// </summary>
        public void RestoreSession()
        {
            // SessionManager는 자체적으로 메모리상의 세션을 유지/관리합니다.
        }

        public void SaveSession(int memberId, string memberName, string? token = null)
        {
            // Fields this method does not take (email, role, printer counts, subscription) are
            // copied from the current valid session; with none, they become null, 0 or false.
            var currentSession = SessionManager.Instance.GetCurrentSession();

            var response = new Models.LoginResponse
            {
                Success = true,
                MemberId = memberId,
                MemberName = memberName,
                Token = token,
                Email = currentSession?.Email,
                Role = currentSession?.Role,
                CurrentPrinterCount = currentSession?.CurrentPrinterCount ?? 0,
                MaxPrinters = currentSession?.MaxPrinters ?? 0,
                IsSubscriptionActive = currentSession?.IsSubscriptionActive ?? false
            };
            // SessionManager builds a new session with a fresh expiry and raises SessionChanged.
            SessionManager.Instance.SaveSession(response);
        }

        public void ClearSession() => SessionManager.Instance.ClearSession();
    }
}
