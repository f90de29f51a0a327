/*
 * The counter collection service as it runs: BRIRETO.Service.dll started as its own process (so
 * Program.cs builds the host), with the printer agent and the web service stand-in in-process and
 * BRIRETO_DATA_DIR / BRIRETO_API_BASE_URL pointing at them. Each test waits for one whole cycle in
 * the service's log, stops it, and reads the printers.json it saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using OjX.Core.Models;
using OjX.Core.Services;
using PortalServer;
using PrinterAgent;
using Xunit;

namespace BRIRETO.Tests
{
    public sealed class SamplePrinterAgentFixture : IDisposable
    {
        public SnmpAgent Agent { get; } = new SnmpAgent(IPAddress.Parse("127.0.0.2"), Path.Combine(AppContext.BaseDirectory, "sample-printer.txt"));

        public SamplePrinterAgentFixture()
        {
            Agent.Start();
        }

        public void Dispose()
        {
            Agent.Dispose();
        }
    }

    public class ServiceWorkerTests : IClassFixture<SamplePrinterAgentFixture>
    {
        private static readonly string ShippedPortalData = Path.Combine(AppContext.BaseDirectory, "portal-data.json");
        private static readonly string SampleData = Path.Combine(AppContext.BaseDirectory, "sample-data");

        public ServiceWorkerTests(SamplePrinterAgentFixture agent)
        {
        }

        [Fact]
        public async Task OneCycle_RefreshesMappings_ReadsCounters_RefreshesContract_SavesAndUploads()
        {
            // The server gets data in which the first member's subscription is active, so the
            // upload at the end of the cycle can be accepted.
            using var server = PortalServerApp.Start(PrinterApiServiceTests.WriteActiveSubscriptionData());
            var dataDir = NewDataDir();
            // Both files are copied unchanged from sample-data, so the cycle must fetch OID
            // mappings itself; the first assertion expects eight of them.
            File.Copy(Path.Combine(SampleData, "printers.json"), Path.Combine(dataDir, "printers.json"));
            File.Copy(Path.Combine(SampleData, "settings.json"), Path.Combine(dataDir, "settings.json"));

            var log = await RunOneCycleAsync(dataDir, server.BaseUrl);

            Assert.Contains("✓ OID 갱신 완료: 8개 매핑", log);
            // The black and colour counts, 9876 + 5358, add up to the total 15234 that this line
            // asserts.
            Assert.Contains("✓ 수집 성공 - Total: 15234, 흑백: 9876, 컬러: 5358", log);
            Assert.Contains("✓ 계약 정보 갱신 완료", log);
            Assert.Contains("✓ 업로드 성공", log);
            Assert.Contains("✓ 서버 전송 완료: 성공 1대, 실패 0대", log);

            // Single also checks that the saved file still holds exactly one printer after the
            // cycle.
            var saved = LoadPrinters(dataDir).Single();
            Assert.Equal("온라인", saved.Status);
            Assert.Equal(8, saved.OidMappings.Count);
            Assert.Equal(70, saved.CounterData!.BlackTonerLevel);
            Assert.NotNull(saved.ContractInfo);
            Assert.NotNull(saved.LastContractUpdateAt);
        }

        [Fact]
        public async Task Upload_StopsAtOnceOnSubscriptionExpiredAndDropsDeletedPrinter_UnreachablePrinterGoesOffline()
        {
            // The shipped data: the member's subscription is unpaid.
            using var server = PortalServerApp.Start(ShippedPortalData);
            // Printer 1 carries mappings from the server lookup, so the cycle reads its counters
            // without a lookup of its own; the two copies differ from it only in the fields their
            // lambdas set.
            var printer = await SamplePrinterWithMappingsAsync(server.BaseUrl);
            // Server id 99 is unknown to the server, so its upload is refused as Deleted (see the
            // unknown-printer upload test), and the cycle is expected to drop it from
            // printers.json.
            var deleted = Copy(printer, p => { p.Id = 2; p.ServerId = 99; p.Name = "삭제된 프린터"; });
            var offline = Copy(printer, p => { p.Id = 3; p.Name = "꺼진 프린터"; p.IpAddress = "127.0.0.5"; });
            var dataDir = WritePrinters(printer, deleted, offline);

            var log = await RunOneCycleAsync(dataDir, server.BaseUrl);

            // A SubscriptionExpired refusal ends the upload at attempt 1 of 3, with no attempt 2,
            // unlike the connection errors in the next test, which use all three attempts.
            Assert.Contains("전송 실패 (시도 1/3)", log);
            Assert.Contains("SubscriptionExpired", log);
            Assert.DoesNotContain("(시도 2/3)", log);
            Assert.Contains("프린터 제거됨: 삭제된 프린터", log);
            Assert.Contains("❌ 서버 전송 최종 실패", log);
            var saved = LoadPrinters(dataDir);
            Assert.Equal("오프라인", saved.Single(p => p.Id == 3).Status);
            // The rejection tracking and the removal outlive the cycle.
            Assert.DoesNotContain(saved, p => p.Id == 2);
            Assert.NotNull(saved.Single(p => p.Id == 1).FirstRejectionDate);
            Assert.Contains("SubscriptionExpired", saved.Single(p => p.Id == 1).LastRejectionReason);
        }

        [Fact]
        public async Task Upload_RetriesUpToTheLimit_WhenTheServerCannotBeReached()
        {
            string deadUrl;
            Printer printer;
            // The server serves only the mapping lookup and gives its URL; it is disposed when
            // this block ends, before the cycle uploads to that URL.
            using (var server = PortalServerApp.Start(ShippedPortalData))
            {
                printer = await SamplePrinterWithMappingsAsync(server.BaseUrl);
                deadUrl = server.BaseUrl;
            }
            var dataDir = WritePrinters(printer);

            var log = await RunOneCycleAsync(dataDir, deadUrl);

            Assert.Contains("✓ 수집 성공", log);
            // Exactly three attempts are expected: 3/3 appears and 4/3 does not. The 10 ms retry
            // base delay set in RunOneCycleAsync keeps them fast.
            Assert.Contains("전송 오류 (시도 3/3)", log);
            Assert.DoesNotContain("(시도 4/3)", log);
            // An unreachable server is not a rejection, so no rejection reason is stored.
            Assert.Null(LoadPrinters(dataDir).Single().LastRejectionReason);
        }

        /// <summary>
        /// Runs the built service DLL through dotnet, passes the data directory and API base URL as
        /// environment variables, gathers its stdout until the cycle-complete line appears, then
        /// kills it and returns the whole log.
        /// </summary>
        private static async Task<string> RunOneCycleAsync(string dataDir, string baseUrl)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BRIRETO.Service.dll"));
            // A command-line configuration override that cuts the base delay between upload
            // retries to 10 ms.
            start.ArgumentList.Add("--ServicePolicy:UploadRetryBaseDelayMs=10");
            start.Environment["BRIRETO_DATA_DIR"] = dataDir;
            start.Environment["BRIRETO_API_BASE_URL"] = baseUrl;

            var log = new StringBuilder();
            // The output handler completes this when the cycle-complete line arrives; TrySetResult
            // keeps a second such line from throwing.
            var cycleDone = new TaskCompletionSource();
            using var process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, e) =>
            {
                // OutputDataReceived runs off the test's thread, so the builder is locked here and
                // again when it is read. At end of stream e.Data is null, and that adds an empty
                // line.
                lock (log) log.AppendLine(e.Data);
                if (e.Data?.Contains("=== 카운터 수집 주기 완료 ===") == true) cycleDone.TrySetResult();
            };
            process.Start();
            process.BeginOutputReadLine();
            try
            {
                // If no cycle finishes within 60 seconds, WaitAsync throws TimeoutException and
                // the test fails; the finally block still kills the whole process tree.
                await cycleDone.Task.WaitAsync(TimeSpan.FromSeconds(60));
            }
            finally
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
            lock (log) return log.ToString();
        }

        private static string NewDataDir()
        {
            // Each call gets its own GUID-named directory, so tests never share a printers.json.
            var dir = Path.Combine(Path.GetTempPath(), "brireto-service-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The shipped sample printer, holding the mappings, toner calculation and formula that the
        /// desktop app would have stored for it, so that a cycle reads it without a lookup.
        /// </summary>
        private static async Task<Printer> SamplePrinterWithMappingsAsync(string baseUrl)
        {
            // The sample printers.json must hold exactly one printer; Single throws otherwise.
            var printer = JsonSerializer.Deserialize<List<Printer>>(File.ReadAllText(Path.Combine(SampleData, "printers.json")))!.Single();
            var api = new PrinterApiService(new HttpClient());
            api.SetBaseUrl(baseUrl);
            var lookup = (await api.LookupOidsAsync(printer.Manufacturer!, printer.Model!))!;
            printer.OidMappings = lookup.OidMappings;
            printer.TonerCalculation = lookup.TonerCalculation;
            printer.CounterFormula = lookup.CounterFormula;
            // A model the server does not know, so the cycle keeps these mappings.
            printer.Model = "HL-L8360CDW (로컬)";
            return printer;
        }

        private static Printer Copy(Printer printer, Action<Printer> change)
        {
            // A JSON round trip gives a deep copy, so changes made by the lambda leave the
            // original and its mapping list untouched.
            var copy = JsonSerializer.Deserialize<Printer>(JsonSerializer.Serialize(printer))!;
            change(copy);
            return copy;
        }

        private static string WritePrinters(params Printer[] printers)
        {
            var dir = NewDataDir();
            File.WriteAllText(Path.Combine(dir, "printers.json"), JsonSerializer.Serialize(printers));
            File.Copy(Path.Combine(SampleData, "settings.json"), Path.Combine(dir, "settings.json"));
            return dir;
        }

        private static List<Printer> LoadPrinters(string dataDir)
        {
            return JsonSerializer.Deserialize<List<Printer>>(File.ReadAllText(Path.Combine(dataDir, "printers.json")))!;
        }
    }
}
