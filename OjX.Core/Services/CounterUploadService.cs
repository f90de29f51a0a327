/*
 * The counter upload shared by the desktop app and the service. CreateUploadData builds the one
 * row both parts send, typed as the caller's DTO. SplitByEndpoint groups rows by the endpoint
 * CounterUploadRoutePolicy gives for their schema version, keeping the order in which the paths
 * first appear. NormalizeBatchResult makes a server answer safe to read (no null lists, a failed
 * result for no answer at all), and MergeBatchResults folds the answers of several groups into
 * one: counts and rejection lists add up, and the merge succeeds only when every group did.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OjX.Core.Models;

namespace OjX.Core.Services
{
    public static class CounterUploadService
    {
        private const string SchemaV1 = "v1";
        private const string SchemaV2 = "v2";

        /// <summary>
        /// A printer without a server id is sent with PrinterId 0. The row is "v2" only when its
        /// identity is server-verified and it carries an InstanceId; otherwise it is "v1".
        /// </summary>
        public static TDto CreateUploadData<TDto>(
            int? memberId,
            int? serverId,
            bool isServerIdentityVerified,
            string? instanceId,
            int? siteId,
            string? serialNumber,
            string? computerName,
            string? name,
            string? ipAddress,
            PrinterCounterData counterData) where TDto : CounterUploadData, new()
        {
            bool isV2 = isServerIdentityVerified && !string.IsNullOrWhiteSpace(instanceId);

            return new TDto
            {
                ClientSchemaVersion = isV2 ? SchemaV2 : SchemaV1,
                MemberId = memberId,
                PrinterId = serverId ?? 0,
                IsServerIdentityVerified = isServerIdentityVerified,
                InstanceId = instanceId,
                SiteId = siteId,
                SerialNumber = serialNumber,
                ComputerName = computerName,
                PrinterName = name,
                IpAddress = ipAddress,
                TotalPrintCount = counterData.TotalPrintCount,
                BlackPrintCount = counterData.BlackPrintCount,
                ColorPrintCount = counterData.ColorPrintCount,
                BlackTonerLevel = counterData.BlackTonerLevel,
                CyanTonerLevel = counterData.CyanTonerLevel,
                MagentaTonerLevel = counterData.MagentaTonerLevel,
                YellowTonerLevel = counterData.YellowTonerLevel,
                DeviceStatus = counterData.DeviceStatus,
                CollectedAt = counterData.CollectedAt
            };
        }

        /// <summary>
        /// One group per endpoint, in the order the endpoints first occur; rows keep their order
        /// inside a group. An empty list gives no groups.
        /// </summary>
        public static List<CounterUploadBatch<TDto>> SplitByEndpoint<TDto>(List<TDto> dataList) where TDto : CounterUploadData
        {
            var batches = new List<CounterUploadBatch<TDto>>();
            foreach (var data in dataList)
            {
                var path = CounterUploadRoutePolicy.GetBatchPath(
                    string.Equals(data.ClientSchemaVersion, SchemaV2, StringComparison.OrdinalIgnoreCase),
                    false);

                var batch = batches.FirstOrDefault(b => b.RelativePath == path);
                if (batch == null)
                {
                    batch = new CounterUploadBatch<TDto> { RelativePath = path };
                    batches.Add(batch);
                }
                batch.DataList.Add(data);
            }
            return batches;
        }

        /// <summary>
        /// Returns the same instance when there is one, with null lists replaced by empty ones, so
        /// a derived result type survives. No answer at all gives a failed result.
        /// </summary>
        public static CounterUploadBatchResult NormalizeBatchResult(CounterUploadBatchResult? result)
        {
            if (result == null)
            {
                return new CounterUploadBatchResult
                {
                    Success = false,
                    Message = "서버 응답이 비어 있습니다.",
                    RejectionReasons = new List<string>(),
                    RejectedPrinterIds = new List<int>()
                };
            }

            result.RejectionReasons ??= new List<string>();
            result.RejectedPrinterIds ??= new List<int>();
            return result;
        }

        /// <summary>
        /// Adds up the counts and joins the rejection lists of every group. The merged upload
        /// succeeds only when there was at least one group and every group succeeded; the
        /// messages of the groups are joined with " / " (null when none has one).
        /// </summary>
        public static CounterUploadBatchResult MergeBatchResults(IEnumerable<CounterUploadBatchResult?> results)
        {
            var normalized = results.Select(NormalizeBatchResult).ToList();
            var messages = normalized
                .Select(r => r.Message)
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .ToList();

            return new CounterUploadBatchResult
            {
                Success = normalized.Count > 0 && normalized.All(r => r.Success),
                Message = messages.Count > 0 ? string.Join(" / ", messages) : null,
                TotalProcessed = normalized.Sum(r => r.TotalProcessed),
                NewRecords = normalized.Sum(r => r.NewRecords),
                UpdatedRecords = normalized.Sum(r => r.UpdatedRecords),
                RejectedRecords = normalized.Sum(r => r.RejectedRecords),
                FailedRecords = normalized.Sum(r => r.FailedRecords),
                RejectionReasons = normalized.SelectMany(r => r.RejectionReasons!).ToList(),
                RejectedPrinterIds = normalized.SelectMany(r => r.RejectedPrinterIds!).ToList()
            };
        }
    }
}
