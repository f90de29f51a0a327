/*
 * Summarises a finished collection run with success and failure counts, the total, whether the
 * server upload succeeded, and a message. It also carries the optional batch upload result, which
 * defaults to null. Every value is fixed at construction.
 */
using BRIRETO.Models;

namespace BRIRETO.Services.Abstractions
{
    /// <summary>
    /// 수집 완료 이벤트 인자
    /// </summary>
    public class CollectionCompletedEventArgs : System.EventArgs
    {
        public int SuccessCount { get; }
        public int FailCount { get; }
        public int TotalCount { get; }
        public bool ServerSendSuccess { get; }
        public string Message { get; }
        public BatchUploadResult? ServerResult { get; }

        public CollectionCompletedEventArgs(int successCount, int failCount, int totalCount,
            bool serverSendSuccess, string message, BatchUploadResult? serverResult = null)
        {
            SuccessCount = successCount;
            FailCount = failCount;
            TotalCount = totalCount;
            ServerSendSuccess = serverSendSuccess;
            Message = message;
            ServerResult = serverResult;
        }
    }
}
