/*
 * Carries an auto-collection state change to subscribers: whether collection is on, and its
 * interval in minutes. Both values are set at construction and are read-only afterwards.
 */
using System;

namespace BRIRETO.Services.Abstractions
{
    /// <summary>
    /// 자동수거 상태 변경 이벤트 인자
    /// </summary>
    public class AutoCollectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 현재 자동수거 활성화 상태
        /// </summary>
        public bool IsAutoCollecting { get; }
        
        /// <summary>
        /// 수거 간격 (분 단위)
        /// </summary>
        public int IntervalMinutes { get; }
        
        public AutoCollectionStateChangedEventArgs(bool isAutoCollecting, int intervalMinutes)
        {
            IsAutoCollecting = isAutoCollecting;
            IntervalMinutes = intervalMinutes;
        }
    }
}
