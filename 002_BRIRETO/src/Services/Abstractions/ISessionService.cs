/*
 * The login session as the main window sees it: who is logged in, saving, restoring and clearing
 * the session, and SessionChanged on every login or logout. SessionService implements it over
 * SessionManager.
 */
using System;

namespace BRIRETO.Services.Abstractions
{
    /// <summary>
    /// 세션 서비스 인터페이스
    /// </summary>
    public interface ISessionService
    {
        bool IsLoggedIn { get; }
        int? CurrentMemberId { get; }
        string? CurrentMemberName { get; }
        string? Token { get; }

        event EventHandler<SessionChangedEventArgs>? SessionChanged;

        void RestoreSession();
        void SaveSession(int memberId, string memberName, string? token = null);
        void ClearSession();
    }
}
