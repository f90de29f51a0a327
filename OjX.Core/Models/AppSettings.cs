/*
 * Settings shared by the desktop app and the service (settings.json beside printers.json).
 */
using System;

namespace OjX.Core.Models
{
    public class AppSettings
    {
        public int AutoCollectIntervalMinutes { get; set; } = 30;
        public int? MemberId { get; set; }
        public string? LoginId { get; set; }
        public string? MemberName { get; set; }
        public DateTime? LastLoginDate { get; set; }
    }
}
