/*
 * Reports one step of a collection run: position Current out of Total, the printer being handled,
 * and a message. All are set once in the constructor.
 */
namespace BRIRETO.Services.Abstractions
{
    /// <summary>
    /// 수집 진행도 이벤트 인자
    /// </summary>
    public class CollectionProgressEventArgs : System.EventArgs
    {
        public int Current { get; }
        public int Total { get; }
        public string PrinterName { get; }
        public string Message { get; }

        public CollectionProgressEventArgs(int current, int total, string printerName, string message)
        {
            Current = current;
            Total = total;
            PrinterName = printerName;
            Message = message;
        }
    }
}
