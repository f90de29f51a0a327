/*
 * The desktop app's WPF-free service layer (002_BRIRETO/src/Models and Services, linked into this
 * project) against the PortalServer stand-in run in-process, each path called the way the app's
 * windows and services call it: sign-in by e-mail and password (login page token, form post,
 * session cookie, current member) and by the simple id and PIN, each refusing a wrong password
 * once; a reading of two printers built from the SessionManager session and uploaded through
 * ApiService's v2 and legacy batch paths as AutoCollectionService groups and merges them; a printer
 * registered as AddPrinterLocationViewModel does (a second device on the same IP refused with the
 * message that view model looks for), then relocated within its site and to a new site as
 * MainWindowViewModel does; OID lookup with OidLookupHelper's model-name fallbacks and
 * ToLocalMappings; and LocalStorageService round-tripping every stored field of the app Printer,
 * with SyncWithServer handing the server's identity back to the caller's printer.
 * LocalStorageService reads BRIRETO_DATA_DIR when constructed, so this class is in
 * DataDirCollection; SessionManager is process-wide, so its session is cleared after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BRIRETO.Models;
using BRIRETO.Services;
using OjX.Core.Models;
using OjX.Core.Services;
using Xunit;
using Printer = BRIRETO.Models.Printer;

namespace BRIRETO.Tests
{
    [Collection(DataDirCollection.Name)]
    public class DesktopServiceTests : IDisposable
    {
        private const string Email = "demo@example.com";
        private const string Password = "Demo-Pass-2025";
        private const string SimpleId = "20250001";
        private const string SimplePin = "482913";
        private const string InstanceId = "3f6c2a9e-8b1d-4e57-9a0c-5d2e7b4f1a86";
        private const string Serial = "E78123A4N567890";

        private static readonly string ShippedDataFile = Path.Combine(AppContext.BaseDirectory, "portal-data.json");

        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "brireto-desktop-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _dataFiles = new();

        public void Dispose()
        {
            SessionManager.Instance.ClearSession();
            foreach (var file in _dataFiles) File.Delete(file);
            if (Directory.Exists(_dataDir)) Directory.Delete(_dataDir, true);
        }

        private static ApiService NewApi(PortalServer.PortalServerApp server)
        {
            var api = new ApiService();
            api.SetBaseUrl(server.BaseUrl + "/");
            return api;
        }

        /// <summary>
        /// The shipped data with the member's subscription paid, plus optional JSON edits.
        /// </summary>
        private string ActiveData(Action<JsonNode>? edit = null)
        {
            var path = PrinterApiServiceTests.WriteActiveSubscriptionData();
            _dataFiles.Add(path);
            if (edit != null)
            {
                var root = JsonNode.Parse(File.ReadAllText(path))!;
                edit(root);
                File.WriteAllText(path, root.ToJsonString());
            }
            return path;
        }

        /// <summary>
        /// LocalStorageService creates its StorageService, which reads BRIRETO_DATA_DIR once; the
        /// previous value is put back.
        /// </summary>
        private LocalStorageService NewStorage()
        {
            var previous = Environment.GetEnvironmentVariable("BRIRETO_DATA_DIR");
            Environment.SetEnvironmentVariable("BRIRETO_DATA_DIR", _dataDir);
            try
            {
                return new LocalStorageService();
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRIRETO_DATA_DIR", previous);
            }
        }

        [Fact]
        public async Task SignIn_ByEmailAndBySimpleIdAndPin_AfterOneWrongPasswordEach()
        {
            using var server = PortalServer.PortalServerApp.Start(ActiveData());
            var api = NewApi(server);

            // A mistyped password first, then the right one with the same client (a fresh page
            // token each time, the session cookie read back by the current-member call).
            var wrong = await api.LoginAsync(Email, "Demo-Pass-2024");
            api.SetBaseUrl(server.BaseUrl);  // the address may change after a request
            var email = await api.LoginAsync(Email, Password);
            var wrongPin = await api.SimpleLoginAsync(SimpleId, "482914");
            var simple = await api.SimpleLoginAsync(SimpleId, SimplePin);

            Assert.False(wrong!.Success);
            Assert.Null(wrong.MemberId);
            Assert.Equal("이메일 또는 비밀번호가 올바르지 않습니다.", wrong.Message);
            Assert.False(wrongPin!.Success);
            Assert.Null(wrongPin.MemberId);
            Assert.False(string.IsNullOrWhiteSpace(wrongPin.Message));

            // LoginWindowViewModel accepts Success with a MemberId; AddPrinterWindowViewModel
            // also refuses an inactive subscription.
            foreach (var ok in new[] { email!, simple! })
            {
                Assert.True(ok.Success, ok.Message);
                Assert.Equal(1, ok.MemberId);
                Assert.Equal("데모 회원", ok.MemberName);
                Assert.Equal(Email, ok.Email);
                Assert.True(ok.IsSubscriptionActive);
                Assert.Equal(10, ok.MaxPrinters);
                Assert.Equal(1, ok.CurrentPrinterCount);
            }
            Assert.False(string.IsNullOrEmpty(simple!.Token));

            // A redirect after the form post, but the current-member lookup names no member.
            using var noMember = PortalServer.PortalServerApp.Start(ActiveData(root => root["Members"]![0]!["Id"] = 0));
            var unconfirmed = await NewApi(noMember).LoginAsync(Email, Password);
            Assert.False(unconfirmed!.Success);
            Assert.Null(unconfirmed.MemberId);
        }

        [Fact]
        public async Task Upload_GroupedAsAutoCollectionDoes_IsAcceptedOnV2AndLegacyBatches()
        {
            // A second printer of the member, known to this PC only by its server id (unverified).
            var dataFile = ActiveData(root => root["Printers"]!.AsArray().Add(JsonNode.Parse(
                "{\"Id\":2,\"MemberId\":1,\"SiteId\":1,\"DepartmentId\":1,\"InstanceId\":\"7d1e0c44-2b6a-4f0e-9c1d-0a5b3e2f6c71\"," +
                "\"Name\":\"2층 프린터\",\"IpAddress\":\"127.0.0.22\",\"Manufacturer\":\"Brother\",\"Model\":\"HL-L8360CDW\",\"IsActive\":true}")));
            using var server = PortalServer.PortalServerApp.Start(dataFile);
            var api = NewApi(server);
            SessionManager.Instance.SaveSession((await api.SimpleLoginAsync(SimpleId, SimplePin))!);

            var printers = new[]
            {
                new Printer { ServerId = 1, InstanceId = InstanceId, IsServerIdentityVerified = true, SiteId = 1, SerialNumber = Serial,
                    ComputerName = "TEST-PC", Name = "Brother HL-L8360CDW", IpAddress = "127.0.0.2" },
                new Printer { ServerId = 2, SiteId = 1, ComputerName = "TEST-PC", Name = "2층 프린터", IpAddress = "127.0.0.22" }
            };
            var reading = new PrinterCounterData
            {
                IsSuccess = true, IsReachable = true, CollectedAt = DateTime.Now,
                TotalPrintCount = 15234, BlackPrintCount = 9876, ColorPrintCount = 5358, BlackTonerLevel = 70
            };

            // AutoCollectionService.CreatePrinterDataDto, then the upload loop of CollectNowAsync.
            var dataList = printers.Select(p => CounterUploadService.CreateUploadData<PrinterDataDto>(
                SessionManager.Instance.GetCurrentSession()?.MemberId, p.ServerId, p.IsServerIdentityVerified, p.InstanceId,
                p.SiteId, p.SerialNumber, p.ComputerName, p.Name, p.IpAddress, reading)).ToList();
            var batches = CounterUploadService.SplitByEndpoint(dataList);
            var uploadResults = new List<BatchUploadResult>();
            foreach (var batch in batches)
            {
                uploadResults.Add(batch.RelativePath == "api/v2/printers/data/batch"
                    ? await api.SendV2BatchPrinterDataAsync(batch.DataList)
                    : await api.SendLegacyBatchPrinterDataAsync(batch.DataList));
            }
            var merged = CounterUploadService.MergeBatchResults(uploadResults);

            Assert.Equal(1, dataList[0].MemberId);
            Assert.Equal(new[] { "api/v2/printers/data/batch", "api/printers/data/legacy-batch" }, batches.Select(b => b.RelativePath));
            Assert.All(uploadResults, r => Assert.True(r.Success, r.Message));
            Assert.True(merged.Success, merged.Message);
            Assert.Equal(2, merged.TotalProcessed);
            Assert.Equal(2, merged.NewRecords);
            Assert.Equal(0, merged.RejectedRecords);
            Assert.Empty(merged.RejectedPrinterIds!);
        }

        [Fact]
        public async Task RegisterPrinter_ThenRelocateWithinTheSiteAndToANewSite()
        {
            using var server = PortalServer.PortalServerApp.Start(ShippedDataFile);
            var api = NewApi(server);
            var localInstanceId = Guid.NewGuid().ToString();

            // AddPrinterLocationViewModel.Register with an existing site and department chosen.
            RegisterPrinterRequest Request(string? instanceId) => new RegisterPrinterRequest
            {
                MemberId = 1, SiteId = 1, DepartmentId = 1, DepartmentName = null, IpAddress = "127.0.0.21",
                Name = "2층 복합기", Manufacturer = "Brother", Model = "HL-L8360CDW", SerialNumber = "E78123A4N000021",
                Location = "2층", ComputerName = "TEST-PC", InstanceId = instanceId
            };
            var registered = await api.RegisterPrinterAsync(Request(localInstanceId));
            var otherDevice = await api.RegisterPrinterAsync(Request(Guid.NewGuid().ToString()));

            Assert.True(registered!.Success, registered.Message);
            var serverId = registered.PrinterId!.Value;
            Assert.Equal(localInstanceId, registered.InstanceId);
            Assert.Equal(serverId, registered.Printer!.ServerId);
            Assert.Equal("데모 본사", registered.Printer.SiteName);
            Assert.False(otherDevice!.Success);
            Assert.Contains("이미 등록된", otherDevice.Message);  // the view model's duplicate-IP message

            // MainWindowViewModel.RelocatePrinterAsync: the same site changes the record in place.
            var inPlace = await api.RelocatePrinterAsync(serverId, new RelocatePrinterRequest
            {
                NewSiteId = 1, NewDepartmentId = 1, NewName = "2층 복합기", NewLocation = "4층",
                NewIpAddress = "127.0.0.21", Reason = "위치 변경", MovedBy = "TEST-PC"
            });

            Assert.True(inPlace.Success, inPlace.Message);
            Assert.True(inPlace.IsUpdate);
            Assert.Equal(serverId, inPlace.Printer!.Id);
            Assert.Equal("4층", inPlace.Printer.Location);

            // A site typed in the location window is created first, then the move gives a new
            // record with a new identity.
            var site = await api.CreateSiteAsync(new CreateSiteRequest { MemberId = 1, Name = "데모 지사", Address = "부산", SiteType = "Company" });
            var moved = await api.RelocatePrinterAsync(serverId, new RelocatePrinterRequest
            {
                NewSiteId = site!.Id, NewName = "지사 복합기", NewLocation = "1층",
                NewIpAddress = "127.0.0.21", Reason = "장소(사이트) 이동", MovedBy = "TEST-PC"
            });

            Assert.NotEqual("Error", site.Name);
            Assert.True(moved.Success, moved.Message);
            Assert.False(moved.IsUpdate);
            Assert.NotEqual(serverId, moved.NewPrinter!.Id);
            Assert.NotEqual(localInstanceId, moved.NewPrinter.InstanceId);
            Assert.False(string.IsNullOrWhiteSpace(moved.NewPrinter.InstanceId));
            Assert.Equal(site.Id, moved.NewPrinter.SiteId);
            Assert.Equal("지사 복합기", moved.NewPrinter.Name);
        }

        [Fact]
        public async Task OidLookup_FallsBackToTheServersModelName()
        {
            using var server = PortalServer.PortalServerApp.Start(ShippedDataFile);
            var api = NewApi(server);

            // The scanner's model (hrDeviceDescr "HL-L8360CDW series"), and a model that starts
            // with the manufacturer; the server knows only "HL-L8360CDW".
            var scanned = await OidLookupHelper.LookupWithFallbackAsync(api, "Brother", "HL-L8360CDW series", "test");
            var prefixed = await OidLookupHelper.LookupWithFallbackAsync(api, " Brother ", "Brother HL-L8360CDW", "test");
            var unknown = await OidLookupHelper.LookupWithFallbackAsync(api, "Brother", "Brother HL-L9999 series", "test");

            Assert.True(OidLookupHelper.HasMappings(scanned), scanned?.Message);
            Assert.True(OidLookupHelper.HasMappings(prefixed), prefixed?.Message);
            Assert.False(OidLookupHelper.HasMappings(unknown));
            Assert.Null(await OidLookupHelper.LookupWithFallbackAsync(api, "Brother", " ", "test"));

            var local = OidLookupHelper.ToLocalMappings(scanned!.OidMappings!);
            Assert.Equal(new[] { 1, 2, 3, 10, 11, 12, 13, 20 }, local.Select(m => m.OidFunctionId));
            var total = local.Single(m => m.FunctionName == "TotalPrintCount");
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.1", total.Oid);
            Assert.Equal("SNMPv2c", total.SnmpVersion);
            Assert.Equal("pages", total.Unit);
            Assert.Equal("MaxAndCurrent", local.Single(m => m.OidFunctionId == 10).TonerCalculationMethod);
            Assert.Equal("1.3.6.1.2.1.43.11.1.1.8.1.1", scanned.TonerCalculation!.BlackTonerMaxOid);
            Assert.Contains("\"BlackItems\"", scanned.CounterFormula);
        }

        /// <summary>
        /// Kept in memory only (the grid's check box, resolved names, auto-collection tracking).
        /// </summary>
        private static readonly string[] NotStored =
        {
            nameof(Printer.IsSelected), nameof(Printer.SiteName), nameof(Printer.DepartmentName),
            nameof(Printer.LastContractUpdateAt), nameof(Printer.FirstRejectionDate), nameof(Printer.LastRejectionDate),
            nameof(Printer.LastRejectionReason), nameof(Printer.ConsecutiveRejectionCount)
        };

        [Fact]
        public async Task LocalStorage_RoundTripsTheAppPrinterAndHandsBackTheServerIdentity()
        {
            var at = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            var printer = new Printer
            {
                Id = 7, ServerId = 42, SiteId = 3, DepartmentId = 5, Name = "3층 복합기", IpAddress = "127.0.0.25",
                Manufacturer = "Brother", Model = "HL-L8360CDW", SerialNumber = Serial, Location = "3F",
                ComputerName = "PC-01", Community = "private", InstanceId = "inst-1", IsServerIdentityVerified = true,
                FirstSeenAt = at, LastSeenAt = at.AddDays(1), LastOidUpdateAt = at.AddDays(2), LastCollectedAt = at.AddDays(3),
                Status = "온라인", RegisteredAt = at.AddDays(4),
                OidMappings = new List<OidMappingInfo>
                {
                    new OidMappingInfo { OidFunctionId = 1, FunctionName = "TotalPrintCount", Oid = "1.3.6.1.2.1.43.10.2.1.4.1.1", SnmpVersion = "SNMPv1" }
                },
                TonerCalculation = new TonerCalculationInfo { CalculationMethodId = 1, CalculationMethod = "MaxAndCurrent", BlackTonerLevelOid = "1.1" },
                CounterFormula = "{\"BlackItems\":[],\"ColorItems\":[]}",
                CounterData = new PrinterCounterData { IsSuccess = true, IsReachable = true, CollectedAt = at, TotalPrintCount = 10 },
                ContractInfo = new PrinterContractInfo { ContractId = 9, ContractName = "기본", StartDate = at, EndDate = at.AddYears(1) }
            };
            var stored = typeof(Printer).GetProperties().Where(p => !NotStored.Contains(p.Name)).ToList();
            foreach (var property in stored)
            {
                var value = property.GetValue(printer);
                Assert.True(value != null && !value.Equals(property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null),
                    $"test printer leaves {property.Name} at its default");
            }

            await NewStorage().SavePrintersAsync(new[] { printer });
            var loaded = Assert.Single(await NewStorage().LoadPrintersAsync());

            foreach (var property in stored)
            {
                Assert.True(JsonSerializer.Serialize(property.GetValue(printer)) == JsonSerializer.Serialize(property.GetValue(loaded)),
                    $"{property.Name} does not round-trip");
            }

            // After a move to another site (MainWindowViewModel): the caller's printer and the
            // stored record take the server's new InstanceId, verified.
            var relocated = new Printer { ServerId = 43, SerialNumber = Serial, IpAddress = "127.0.0.25", InstanceId = "srv-2" };
            NewStorage().SyncWithServer(relocated, "srv-2");

            Assert.True(relocated.IsServerIdentityVerified);
            Assert.Equal(at, relocated.FirstSeenAt);
            Assert.Equal("srv-2", Assert.Single(await NewStorage().LoadPrintersAsync()).InstanceId);
        }
    }
}
