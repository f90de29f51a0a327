/*
 * Scheduled and manual counter collection as AutoCollectionService runs it: the timer state and
 * interval, the events that report state, progress, completion and timer ticks, a full run over a
 * printer list, a single reading, and Dispose, which stops the timers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRIRETO.Services.Abstractions
{
    /// <summary>
    /// 자동 수집 서비스 인터페이스
    /// </summary>
    public interface IAutoCollectionService : IDisposable
    {
        bool IsAutoCollecting { get; }
        bool IsCollecting { get; }
        int IntervalMinutes { get; set; }
        DateTime NextCollectionTime { get; }

        event EventHandler<AutoCollectionStateChangedEventArgs>? StateChanged;
        event EventHandler<CollectionProgressEventArgs>? CollectionProgress;
        event EventHandler<CollectionCompletedEventArgs>? CollectionCompleted;
        event EventHandler? CollectionTimerTicked;

        void Start();
        void Stop();
        Task CollectNowAsync(IEnumerable<BRIRETO.Models.Printer> printers, bool forceContractUpdate = false);
        Task<OjX.Core.Models.PrinterCounterData> CollectSinglePrinterAsync(BRIRETO.Models.Printer printer);
    }
}
