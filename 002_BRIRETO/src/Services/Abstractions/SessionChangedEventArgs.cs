/*
 * Describes a login or logout for subscribers. The member ID and name are nullable so that a
 * logout can pass null for both. All three values are read-only after construction.
 */
using System;

namespace BRIRETO.Services.Abstractions
{
    /// <summary>
    /// 세션 변경 이벤트 인자
    /// </summary>
    public class SessionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 로그인 여부 (true: 로그인, false: 로그아웃)
        /// </summary>
        public bool IsLoggedIn { get; }

        /// <summary>
        /// 회원 ID (로그인 시)
        /// </summary>
        public int? MemberId { get; }

        /// <summary>
        /// 회원명 (로그인 시)
        /// </summary>
        public string? MemberName { get; }

        public SessionChangedEventArgs(bool isLoggedIn, int? memberId, string? memberName)
        {
            IsLoggedIn = isLoggedIn;
            MemberId = memberId;
            MemberName = memberName;
        }
    }
}
