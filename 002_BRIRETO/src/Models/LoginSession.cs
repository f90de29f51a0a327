/*
 * The signed-in member as SessionManager keeps it: who, the printer allowance, the subscription
 * state, and when the session lapses (ExpiresAt, pushed forward by ExtendSession).
 */
using System;

namespace BRIRETO.Models
{
    public class LoginSession
    {
        public int MemberId { get; set; }
        public string MemberName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string? Token { get; set; }
        public int CurrentPrinterCount { get; set; }
        public int MaxPrinters { get; set; }
        public bool IsSubscriptionActive { get; set; }
        public DateTime LoginTime { get; set; }
        public DateTime ExpiresAt { get; set; }

        public bool IsValid()
        {
            return DateTime.Now < ExpiresAt;
        }

        /// <summary>만료까지 남은 시간 (분, 0 이상)</summary>
        public int RemainingMinutes()
        {
            return Math.Max(0, (int)(ExpiresAt - DateTime.Now).TotalMinutes);
        }
    }
}
