/*
 * The counter upload and the service's API client: PrinterApiService against the PortalServer
 * stand-in run in-process (an upload refused for SubscriptionExpired with the shipped data file,
 * accepted with test data whose subscription is active, an unknown printer refused with
 * "Deleted"; OID lookup with its toner calculation and formula; the contract by InstanceId and by
 * serial and site), and the CounterUploadService rules: the schema version of a row, grouping by
 * endpoint, normalising and merging batch answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using OjX.Core.Models;
using OjX.Core.Services;
using PortalServer;
using Xunit;

namespace BRIRETO.Tests
{
    public class PrinterApiServiceTests
    {
        /// <summary>
        /// The contract test expects both this InstanceId and this serial (with site 1) to find the
        /// same contract in the shipped data.
        /// </summary>
        private const string InstanceId = "3f6c2a9e-8b1d-4e57-9a0c-5d2e7b4f1a86";
        private const string Serial = "E78123A4N567890";

        /// <summary>
        /// stubs/PortalServer/portal-data.json, copied beside the test assembly.
        /// </summary>
        private static readonly string ShippedDataFile = Path.Combine(AppContext.BaseDirectory, "portal-data.json");

        private static PrinterApiService CreateClient(PortalServerApp server)
        {
            var client = new PrinterApiService(new HttpClient());
            client.SetBaseUrl(server.BaseUrl + "/");
            return client;
        }

        /// <summary>
        /// The shipped data with the sample member's subscription paid.
        /// </summary>
        internal static string WriteActiveSubscriptionData()
        {
            // JsonCommentHandling.Skip lets the parse accept comments in the file; with the
            // default options a comment is an error.
            var root = JsonNode.Parse(
                File.ReadAllText(ShippedDataFile),
                documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!;
            // Only the first member is changed. The result goes to a new GUID-named temp file, so
            // the shipped file is never altered, and the caller owns the returned path.
            root["Members"]![0]!["IsSubscriptionActive"] = true;
            var path = Path.Combine(Path.GetTempPath(), $"portal-data-active-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, root.ToJsonString());
            return path;
        }

        private static PrinterCounterData Reading()
        {
            // Black 9876 + colour 5358 = total 15234, the figures the service test also expects in
            // its log.
            return new PrinterCounterData
            {
                IsSuccess = true,
                IsReachable = true,
                CollectedAt = DateTime.Now,
                TotalPrintCount = 15234,
                BlackPrintCount = 9876,
                ColorPrintCount = 5358,
                BlackTonerLevel = 70
            };
        }

        /// <summary>
        /// verified chooses the row's schema: with this non-blank InstanceId, true gives a v2 row
        /// and false a v1 row, which go to different endpoints (see the CounterUploadService
        /// tests).
        /// </summary>
        private static Task<CounterUploadBatchResult> UploadAsync(PrinterApiService client, int printerId, bool verified)
        {
            return client.UploadCounterDataAsync(1, printerId, verified, InstanceId, 1, Serial, "TEST-PC",
                "Brother HL-L8360CDW", "127.0.0.2", Reading());
        }

        [Fact]
        public async Task Upload_WithShippedData_IsRefusedForSubscriptionExpired()
        {
            using var server = PortalServerApp.Start(ShippedDataFile);

            var result = await UploadAsync(CreateClient(server), 1, verified: true);

            Assert.False(result.Success);
            Assert.Contains("SubscriptionExpired", result.Message);
            // The refused printer's server id comes back in RejectedPrinterIds, which the service
            // uses to track rejections per printer.
            Assert.Equal(new[] { 1 }, result.RejectedPrinterIds);
        }

        [Fact]
        public async Task Upload_WithActiveSubscription_IsAcceptedOnBothEndpoints()
        {
            var dataFile = WriteActiveSubscriptionData();
            try
            {
                using var server = PortalServerApp.Start(dataFile);
                var client = CreateClient(server);

                // The same printer goes first to the v2 endpoint and then to the legacy one. The
                // test expects the first upload to create a record and the second to update one.
                var v2 = await UploadAsync(client, 1, verified: true);
                var legacy = await UploadAsync(client, 1, verified: false);

                Assert.True(v2.Success, v2.Message);
                Assert.Equal(1, v2.NewRecords);
                Assert.True(legacy.Success, legacy.Message);
                Assert.Equal(1, legacy.UpdatedRecords);
            }
            finally
            {
                File.Delete(dataFile);
            }
        }

        [Fact]
        public async Task Upload_OfUnknownPrinter_IsRejectedAsDeleted()
        {
            var dataFile = WriteActiveSubscriptionData();
            try
            {
                using var server = PortalServerApp.Start(dataFile);

                // Id 99 is not in the data, so even with an active subscription the upload is
                // refused, and the message names both the Deleted reason and the id.
                var result = await UploadAsync(CreateClient(server), 99, verified: false);

                Assert.False(result.Success);
                Assert.Contains("Deleted", result.Message);
                Assert.Contains("99", result.Message);
            }
            finally
            {
                File.Delete(dataFile);
            }
        }

        [Fact]
        public async Task Upload_WhenServerIsDown_Throws()
        {
            var client = new PrinterApiService(new HttpClient());
            client.SetBaseUrl("http://127.0.0.1:9");

            // Port 9 on loopback is expected to refuse the connection. That surfaces as a thrown
            // HttpRequestException, or a subclass, hence ThrowsAnyAsync, not as a failed result.
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => UploadAsync(client, 1, verified: true));
        }

        [Fact]
        public async Task LookupOids_ConvertsMappingsTonerAndFormula()
        {
            using var server = PortalServerApp.Start(ShippedDataFile);
            var client = CreateClient(server);

            var result = await client.LookupOidsAsync("brother", "hl-l8360cdw");
            // Matching ignores case but not extra text: a model ending in "series" yields Success
            // false with an empty, non-null mapping list.
            var missing = await client.LookupOidsAsync("Brother", "HL-L8360CDW series");

            Assert.NotNull(result);
            Assert.True(result.Success, result.Message);
            // The mappings come back as eight function ids in ascending order; the total-count
            // mapping points at the same OID the printer table uses for 15234.
            Assert.Equal(new[] { 1, 2, 3, 10, 11, 12, 13, 20 }, result.OidMappings.Select(m => m.OidFunctionId));
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.1", result.OidMappings.Single(m => m.FunctionName == "TotalPrintCount").Oid);
            Assert.NotNull(result.TonerCalculation);
            Assert.Equal("MaxAndCurrent", result.TonerCalculation.CalculationMethod);
            Assert.Equal(1, result.TonerCalculation.CalculationMethodId);
            Assert.Equal("1.3.6.1.2.1.43.11.1.1.8.1.4", result.TonerCalculation.YellowTonerMaxOid);
            Assert.Contains("\"BlackItems\"", result.CounterFormula);
            Assert.False(missing!.Success);
            Assert.Empty(missing.OidMappings);
        }

        [Fact]
        public async Task GetPrinterContract_ByInstanceIdOrBySerialAndSite()
        {
            using var server = PortalServerApp.Start(ShippedDataFile);
            var client = CreateClient(server);

            // An InstanceId alone finds the contract. A serial finds it only together with the
            // right site: with no site, or with site 2, the result is null.
            var byInstance = await client.GetPrinterContractAsync(InstanceId, null, null);
            var bySerial = await client.GetPrinterContractAsync(null, Serial, 1);
            var serialWithoutSite = await client.GetPrinterContractAsync(null, Serial, null);
            var otherSite = await client.GetPrinterContractAsync(null, Serial, 2);

            Assert.NotNull(byInstance);
            Assert.Equal(1, byInstance.ContractId);
            Assert.Equal(3000, byInstance.MonthlyBlackPages);
            Assert.Equal(byInstance.ContractName, bySerial?.ContractName);
            Assert.Null(serialWithoutSite);
            Assert.Null(otherSite);
        }
    }

    public class CounterUploadServiceTests
    {
        private static CounterUploadData Row(bool verified, string? instanceId, int? serverId = 1)
        {
            // Builds a row through the factory the service uses; the tests vary only verified,
            // instanceId and serverId.
            return CounterUploadService.CreateUploadData<CounterUploadData>(
                1, serverId, verified, instanceId, 1, "S1", "PC", "P", "10.0.0.1",
                new PrinterCounterData { TotalPrintCount = 10, CollectedAt = new DateTime(2025, 6, 1) });
        }

        [Fact]
        public void CreateUploadData_IsV2OnlyForVerifiedIdentityWithInstanceId()
        {
            // v2 needs both verified and a non-blank instanceId; a single space counts as blank. A
            // null serverId becomes PrinterId 0.
            Assert.Equal("v2", Row(true, "id-1").ClientSchemaVersion);
            Assert.Equal("v1", Row(true, " ").ClientSchemaVersion);
            Assert.Equal("v1", Row(false, "id-1").ClientSchemaVersion);
            Assert.Equal(0, Row(true, "id-1", serverId: null).PrinterId);
        }

        [Fact]
        public void SplitByEndpoint_GroupsBySchemaIgnoringCaseInFirstSeenOrder()
        {
            // Each row's PrinterId is its index. Only "v2" (any case) goes to the v2 batch: "v1"
            // (0) and "v2.1" (2) go to legacy, and "V2" (1) and "v2" (3) go to v2. Legacy comes
            // first because row 0 is seen first.
            var rows = new[] { "v1", "V2", "v2.1", "v2" }
                .Select((v, i) => new CounterUploadData { ClientSchemaVersion = v, PrinterId = i })
                .ToList();

            var batches = CounterUploadService.SplitByEndpoint(rows);

            Assert.Equal(new[] { "api/printers/data/legacy-batch", "api/v2/printers/data/batch" }, batches.Select(b => b.RelativePath));
            Assert.Equal(new[] { 0, 2 }, batches[0].DataList.Select(r => r.PrinterId));
            Assert.Equal(new[] { 1, 3 }, batches[1].DataList.Select(r => r.PrinterId));
        }

        private class DerivedResult : CounterUploadBatchResult
        {
        }

        [Fact]
        public void NormalizeBatchResult_KeepsTheInstanceAndFillsNullLists()
        {
            // A derived type shows that normalising keeps the same instance rather than copying
            // into the base type, and fills null lists with empty ones. A null answer becomes a
            // failed result with empty lists.
            var answer = new DerivedResult { Success = true };

            var normalized = CounterUploadService.NormalizeBatchResult(answer);
            var missing = CounterUploadService.NormalizeBatchResult(null);

            Assert.Same(answer, normalized);
            Assert.NotNull(normalized.RejectionReasons);
            Assert.NotNull(normalized.RejectedPrinterIds);
            Assert.False(missing.Success);
            Assert.Empty(missing.RejectionReasons!);
        }

        [Fact]
        public void MergeBatchResults_SumsCountsJoinsRejectionsAndNeedsEverySuccess()
        {
            var accepted = new CounterUploadBatchResult { Success = true, TotalProcessed = 2, NewRecords = 1, UpdatedRecords = 1 };
            var refused = new CounterUploadBatchResult
            {
                Success = false,
                TotalProcessed = 1,
                RejectedRecords = 1,
                RejectionReasons = new List<string> { "PrinterInactive: 프린터 7" },
                RejectedPrinterIds = new List<int> { 7 }
            };

            // Counts are summed: processed 2 + 1 = 3, new 1 + 0, updated 1 + 0, rejected 0 + 1.
            // Rejected ids and reasons are concatenated, and a single failed batch makes the merge
            // fail.
            var merged = CounterUploadService.MergeBatchResults(new[] { accepted, refused });

            Assert.False(merged.Success);
            Assert.Equal(3, merged.TotalProcessed);
            Assert.Equal(1, merged.NewRecords);
            Assert.Equal(1, merged.UpdatedRecords);
            Assert.Equal(1, merged.RejectedRecords);
            Assert.Equal(new[] { 7 }, merged.RejectedPrinterIds);
            Assert.Single(merged.RejectionReasons!);
            Assert.True(CounterUploadService.MergeBatchResults(new[] { accepted, accepted }).Success);
            // With no batches the merge is not a success, so an upload that sent nothing is not
            // reported as successful.
            Assert.False(CounterUploadService.MergeBatchResults(new CounterUploadBatchResult[0]).Success);
        }
    }
}
