/*
 * Rule tests of OjX.Core: counter formula arithmetic and its display text, a whole reading through
 * CounterCollectionService against the PrinterAgent stand-in on 127.0.0.3 (mapped counters, the
 * formula, toner percentages from level/max), raw non-direct toner levels on 127.0.0.6, an
 * unreachable printer on 127.0.0.4, and
 * StorageService (every Printer field round-trips, settings defaults, InstanceId matching).
 * The storage tests set the process-wide BRIRETO_DATA_DIR, so they sit in the non-parallel
 * collection DataDirCollection; every test class that sets that variable belongs in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using OjX.Core.Models;
using OjX.Core.Services;
using OjX.Core.Services.Calculators;
using PrinterAgent;
using Xunit;

namespace BRIRETO.Tests
{
    /// <summary>
    /// Tests that set BRIRETO_DATA_DIR: run alone, one class after another.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DataDirCollection
    {
        /// <summary>
        /// The collection name is the environment variable's own name; each class marked with
        /// [Collection(DataDirCollection.Name)] shares one non-parallel collection, so no two of
        /// them change the variable at the same time.
        /// </summary>
        public const string Name = "BRIRETO_DATA_DIR";
    }

    /// <summary>
    /// Checks CounterCalculator's formula arithmetic and its display text without any network or
    /// storage.
    /// </summary>
    public class CounterFormulaTests
    {
        // 흑백 = 2번 + 30번 x2, 컬러 = 3번 (camelCase로 대소문자 무시 확인)
        private const string Formula =
            "{\"blackItems\":[{\"oidFunctionId\":2,\"displayName\":\"Mono\",\"weight\":1},{\"oidFunctionId\":30,\"displayName\":\"Large Mono\",\"weight\":2}]," +
            "\"colorItems\":[{\"oidFunctionId\":3,\"displayName\":\"Color\",\"weight\":1},{\"oidFunctionId\":31,\"displayName\":\"\",\"weight\":3}]}";

        [Fact]
        public void WeightsApplyAndMissingCountersCountZero()
        {
            // Counters are keyed by OidFunctionId; 31 is left out on purpose to show that a
            // missing counter adds nothing.
            var counters = new Dictionary<int, long> { [2] = 1000, [30] = 50, [3] = 400 };
            // The case-insensitive option is needed because Formula uses camelCase keys;
            // CalculateFromFormula below takes the raw string and must cope with that casing
            // itself.
            var formula = JsonSerializer.Deserialize<CounterFormula>(Formula, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

            // Black sums count times weight: 1000 x 1 + 50 x 2 = 1100.
            Assert.Equal(1100, CounterCalculator.CalculateBlack(formula, counters));
            Assert.Equal(400, CounterCalculator.CalculateColor(formula, counters));    // 31번 없음 -> 0
            // The whole formula is black plus colour: 1100 + 400 = 1500.
            Assert.Equal(1500, CounterCalculator.CalculateFromFormula(Formula, counters));
            // With no counters at all, every term counts zero, so the result is 0 and nothing
            // throws.
            Assert.Equal(0, CounterCalculator.CalculateFromFormula(Formula, new Dictionary<int, long>()));
        }

        [Fact]
        public void DisplayStringNamesItemsAndWeights()
        {
            // A weight of 1 adds no suffix, and an empty display name falls back to "ID:" plus the
            // function id, as item 31 shows.
            Assert.Equal("흑백 = Mono + Large Mono x2 | 컬러 = Color + ID:31 x3", CounterCalculator.FormulaToDisplayString(Formula));
            // PascalCase keys parse as well, and an empty ColorItems list is shown as "0".
            Assert.Equal("흑백 = Mono | 컬러 = 0",
                CounterCalculator.FormulaToDisplayString("{\"BlackItems\":[{\"OidFunctionId\":2,\"DisplayName\":\"Mono\",\"Weight\":1}],\"ColorItems\":[]}"));
        }
    }

    /// <summary>
    /// Runs CollectCountersAsync against a local SNMP agent that answers from Table, then checks
    /// mapped counters, the formula result and toner percentages.
    /// </summary>
    public class CounterCollectionTests
    {
        private const string Total = "1.3.6.1.2.1.43.10.2.1.4.1.1";
        private const string Black = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.2.1.1";
        private const string Color = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.2.1.2";
        private const string LargeBlack = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.2.1.3";
        private const string Status = "1.3.6.1.2.1.25.3.2.1.5.1";
        /// <summary>
        /// Level and Max end in a dot so that a colour index 1 to 4 can be appended.
        /// </summary>
        private const string Level = "1.3.6.1.2.1.43.11.1.1.9.1.";
        private const string Max = "1.3.6.1.2.1.43.11.1.1.8.1.";

        /// <summary>
        /// Each entry is "OID type value" for the agent; toner levels 4550, 3250, 1300 and 650 all
        /// share a maximum of 6500.
        /// </summary>
        private static readonly string[] Table =
        {
            Total + " Counter32 15234",
            Black + " Counter32 9876",
            Color + " Counter32 5358",
            LargeBlack + " Counter32 100",
            Status + " Integer32 2",
            Level + "1 Integer32 4550", Max + "1 Integer32 6500",
            Level + "2 Integer32 3250", Max + "2 Integer32 6500",
            Level + "3 Integer32 1300", Max + "3 Integer32 6500",
            Level + "4 Integer32 650", Max + "4 Integer32 6500"
        };

        [Fact]
        public async Task ReadsMappedCountersThenAppliesFormulaAndToner()
        {
            using var agent = new SnmpAgent(IPAddress.Parse("127.0.0.3"), Table);
            agent.Start();

            // One mapping asks for SNMPv1 and the rest for SNMPv2c, so one reading mixes both
            // versions.
            var printer = new Printer
            {
                IpAddress = "127.0.0.3",
                OidMappings = new List<OidMappingInfo>
                {
                    Mapping(1, "TotalPrintCount", Total, "SNMPv1"),
                    Mapping(2, "BlackPrintCount", Black),
                    Mapping(3, "ColorPrintCount", Color),
                    Mapping(30, "LargeBlackCount", LargeBlack),
                    Mapping(10, "BlackTonerLevel", Level + "1"),
                    Mapping(20, "DeviceStatus", Status),
                    Mapping(11, "CyanTonerLevel", "1.3.6.1.2.1.43.11.1.1.9.1.9")    // 에이전트에 없는 OID
                },
                CounterFormula = "{\"BlackItems\":[{\"OidFunctionId\":2,\"Weight\":1},{\"OidFunctionId\":30,\"Weight\":2}],\"ColorItems\":[{\"OidFunctionId\":3,\"Weight\":1}]}",
                // CalculationMethodId is left 0 on purpose: the name decides (MaxAndRemaining = level / max)
                TonerCalculation = new TonerCalculationInfo
                {
                    CalculationMethod = "MaxAndRemaining",
                    BlackTonerLevelOid = Level + "1", BlackTonerMaxOid = Max + "1",
                    CyanTonerLevelOid = Level + "2", CyanTonerMaxOid = Max + "2",
                    MagentaTonerLevelOid = Level + "3", MagentaTonerMaxOid = Max + "3",
                    YellowTonerLevelOid = Level + "4", YellowTonerMaxOid = Max + "4"
                }
            };

            var data = await new CounterCollectionService().CollectCountersAsync(printer);

            Assert.True(data.IsReachable);
            Assert.True(data.IsSuccess, data.ErrorMessage);
            // Black comes from the formula: 9876 x 1 + 100 x 2 = 10076.
            Assert.Equal(9876 + 2 * 100, data.BlackPrintCount);
            Assert.Equal(5358, data.ColorPrintCount);
            Assert.Equal(9876 + 2 * 100 + 5358, data.TotalPrintCount);  // 수식 합계가 매핑 값(15234)을 대신함
            // MaxAndRemaining divides level by max: 4550 / 6500 = 70%, then 3250, 1300 and 650
            // give 50, 20 and 10.
            Assert.Equal(70, data.BlackTonerLevel);
            Assert.Equal(50, data.CyanTonerLevel);
            Assert.Equal(20, data.MagentaTonerLevel);
            Assert.Equal(10, data.YellowTonerLevel);
            // The status is kept as the raw text of the integer, not mapped to a name.
            Assert.Equal("2", data.DeviceStatus);
            // Every mapping yields one verification entry, including the one that fails.
            Assert.Equal(printer.OidMappings.Count, data.OidVerificationData.Count);
            // The verification entry keeps the mapped raw value 15234 even though the formula
            // total replaced it.
            Assert.Equal("15234", data.OidVerificationData.Single(v => v.FunctionName == "TotalPrintCount").RawValue);
            // The cyan OID ending in .9 is absent from Table, so its entry carries an error while
            // the reading as a whole still succeeds.
            Assert.NotNull(data.OidVerificationData.Single(v => v.FunctionName == "CyanTonerLevel").Error);
        }

        [Fact]
        public async Task RawTonerLevelOfANonDirectMappingIsNoPercentage()
        {
            using var agent = new SnmpAgent(IPAddress.Parse("127.0.0.6"), Table);
            agent.Start();

            // 서버의 샘플 프린터 매핑 (MaxAndCurrent), TonerCalculation 없음: 4550 등은 잔량 %가 아님
            var printer = new Printer { IpAddress = "127.0.0.6", OidMappings = { Mapping(1, "TotalPrintCount", Total) } };
            var colours = new[] { "Black", "Cyan", "Magenta", "Yellow" };
            for (int i = 0; i < colours.Length; i++)
            {
                // Level + (i + 1) gives colour indexes 1 to 4, matching the Table rows.
                var toner = Mapping(10 + i, colours[i] + "TonerLevel", Level + (i + 1));
                // MaxAndCurrent on the mapping, with no TonerCalculation, means the raw level is
                // not a remaining percentage.
                toner.TonerCalculationMethod = "MaxAndCurrent";
                printer.OidMappings.Add(toner);
            }

            var data = await new CounterCollectionService().CollectCountersAsync(printer);

            Assert.True(data.IsSuccess, data.ErrorMessage);
            // Without a CounterFormula, the mapped total 15234 is used as it stands.
            Assert.Equal(15234, data.TotalPrintCount);
            // A raw level such as 4550 would be out of range as a percentage, so the service
            // leaves every toner level null.
            Assert.Null(data.BlackTonerLevel);
            Assert.Null(data.CyanTonerLevel);
            Assert.Null(data.MagentaTonerLevel);
            Assert.Null(data.YellowTonerLevel);
        }

        [Fact]
        public async Task UnreachablePrinterFailsAfterOneTimeoutWithoutThrowing()
        {
            var printer = new Printer
            {
                IpAddress = "127.0.0.4",
                OidMappings = new List<OidMappingInfo>
                {
                    Mapping(1, "TotalPrintCount", Total),
                    Mapping(2, "BlackPrintCount", Black),
                    Mapping(3, "ColorPrintCount", Color)
                },
                TonerCalculation = new TonerCalculationInfo { BlackTonerLevelOid = Level + "1" }
            };

            var clock = Stopwatch.StartNew();
            var data = await new CounterCollectionService().CollectCountersAsync(printer);
            clock.Stop();

            Assert.False(data.IsReachable);
            Assert.False(data.IsSuccess);
            Assert.False(string.IsNullOrEmpty(data.ErrorMessage));
            // CollectedAt is stamped even on a failed reading.
            Assert.NotEqual(default, data.CollectedAt);
            // One verification entry per counter mapping (3); the toner OID in TonerCalculation
            // adds none.
            Assert.Equal(3, data.OidVerificationData.Count);
            // The 3.5-second bound allows a single timeout for the whole printer, not one per
            // mapping.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3.5), $"took {clock.Elapsed}: more than one timeout");
        }

        [Fact]
        public async Task PrinterWithoutAddressOrMappingsGivesFailedReading()
        {
            var service = new CounterCollectionService();

            // Neither call throws: a missing address and an empty mapping list each come back as a
            // failed reading with a message.
            var noIp = await service.CollectCountersAsync(new Printer { OidMappings = { Mapping(1, "TotalPrintCount", Total) } });
            var noMappings = await service.CollectCountersAsync(new Printer { IpAddress = "127.0.0.3" });

            Assert.False(noIp.IsSuccess);
            Assert.False(string.IsNullOrEmpty(noIp.ErrorMessage));
            Assert.False(noMappings.IsSuccess);
            Assert.False(string.IsNullOrEmpty(noMappings.ErrorMessage));
        }

        /// <summary>
        /// Mappings default to SNMPv2c unless a test asks for another version.
        /// </summary>
        private static OidMappingInfo Mapping(int id, string function, string oid, string version = "SNMPv2c")
        {
            return new OidMappingInfo { OidFunctionId = id, FunctionName = function, Oid = oid, SnmpVersion = version };
        }
    }

    [Collection(DataDirCollection.Name)]
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty data folder,
        /// which Dispose deletes.
        /// </summary>
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "brireto-storage-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dataDir)) Directory.Delete(_dataDir, true);
        }

        /// <summary>
        /// StorageService reads BRIRETO_DATA_DIR when constructed; the previous value is put back.
        /// </summary>
        private StorageService NewStorage()
        {
            // The variable is process-wide, so its old value is saved and put back in finally,
            // even if the constructor throws.
            var previous = Environment.GetEnvironmentVariable("BRIRETO_DATA_DIR");
            Environment.SetEnvironmentVariable("BRIRETO_DATA_DIR", _dataDir);
            try
            {
                return new StorageService();
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRIRETO_DATA_DIR", previous);
            }
        }

        [Fact]
        public async Task EveryPrinterFieldRoundTrips()
        {
            // A UTC kind keeps the dates unchanged through serialization, so the JSON comparison
            // below holds.
            var at = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            var printer = new Printer
            {
                Id = 7, ServerId = 42, SiteId = 3, DepartmentId = 5, Name = "3층 복합기", IpAddress = "127.0.0.5",
                Manufacturer = "Brother", Model = "HL-L8360CDW", SerialNumber = "E78123A4N567890", Location = "3F",
                ComputerName = "PC-01", Community = "private", InstanceId = "inst-1", IsServerIdentityVerified = true,
                FirstSeenAt = at, LastSeenAt = at.AddDays(1), LastOidUpdateAt = at.AddDays(2), LastCollectedAt = at.AddDays(3),
                Status = "온라인", RegisteredAt = at.AddDays(4),
                OidMappings = new List<OidMappingInfo>
                {
                    new OidMappingInfo { OidFunctionId = 1, FunctionName = "TotalPrintCount", DisplayName = "총", Category = "Counter",
                        Oid = "1.3.6.1.2.1.43.10.2.1.4.1.1", SnmpVersion = "SNMPv1", Priority = 2, DataType = "INTEGER", Unit = "pages",
                        TonerCalculationMethod = "Direct" }
                },
                TonerCalculation = new TonerCalculationInfo { CalculationMethodId = 1, CalculationMethod = "MaxAndRemaining",
                    BlackTonerLevelOid = "1.1", BlackTonerMaxOid = "1.2", BlackMaxCapacity = 100, YellowMaxCapacity = 9, Notes = "n" },
                CounterFormula = "{\"BlackItems\":[],\"ColorItems\":[]}",
                CounterData = new PrinterCounterData { IsSuccess = true, IsReachable = true, CollectedAt = at, TotalPrintCount = 10,
                    BlackTonerLevel = 70, DeviceStatus = "2",
                    OidVerificationData = { new OidVerificationData { FunctionName = "TotalPrintCount", RawValue = "10", Error = "e" } } },
                ContractInfo = new PrinterContractInfo { ContractId = 9, ContractName = "기본", MonthlyFlatFee = 12.5m, StartDate = at,
                    EndDate = at.AddYears(1), BaseCount = 1000, UsedBlackPages = 3 },
                LastContractUpdateAt = at.AddDays(5), FirstRejectionDate = at.AddDays(6), LastRejectionDate = at.AddDays(7),
                LastRejectionReason = "SubscriptionExpired", ConsecutiveRejectionCount = 2
            };
            // Guards the round trip: any property left at null or its type's default could be
            // dropped by storage without changing the compared JSON.
            foreach (var property in typeof(Printer).GetProperties())
            {
                var value = property.GetValue(printer);
                // Value types are compared with Activator.CreateInstance, which gives their
                // default (0, false, DateTime.MinValue); reference types only need to be non-null.
                Assert.True(value != null && !value.Equals(property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null),
                    $"test printer leaves {property.Name} at its default");
            }

            await NewStorage().SavePrintersAsync(new[] { printer });
            // A second StorageService loads the file, so the result does not depend on the saving
            // instance's state.
            var loaded = Assert.Single(await NewStorage().LoadPrintersAsync());

            // Comparing serialized JSON checks every nested field (mappings, toner settings,
            // counter data, contract) in one assertion.
            Assert.Equal(JsonSerializer.Serialize(printer), JsonSerializer.Serialize(loaded));
        }

        [Fact]
        public async Task SettingsDefaultWithoutFileAndRoundTrip()
        {
            var storage = NewStorage();

            // With no settings file, a defaults object comes back with a 30-minute interval.
            var defaults = await storage.LoadSettingsAsync();
            Assert.NotNull(defaults);
            Assert.Equal(30, defaults.AutoCollectIntervalMinutes);
            Assert.Empty(await storage.LoadPrintersAsync());

            await storage.SaveSettingsAsync(new AppSettings { AutoCollectIntervalMinutes = 15, MemberId = 8, LoginId = "a@b.c" });
            var loaded = await NewStorage().LoadSettingsAsync();
            Assert.Equal(15, loaded.AutoCollectIntervalMinutes);
            Assert.Equal(8, loaded.MemberId);
            // The storage path is the folder read at construction, even though the variable has
            // been restored since.
            Assert.Equal(_dataDir, storage.GetStoragePath());
        }

        [Fact]
        public async Task InstanceIdMatchesSerialAndIpThenUniqueSerialElseNewGuid()
        {
            var seen = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var storage = NewStorage();
            // Seed data: S1 is unique, S2 appears at two addresses, and S3 is unique.
            await storage.SavePrintersAsync(new[]
            {
                new Printer { SerialNumber = "S1", IpAddress = "10.0.0.10", InstanceId = "id-a", IsServerIdentityVerified = true, FirstSeenAt = seen },
                new Printer { SerialNumber = "S2", IpAddress = "10.0.0.20", InstanceId = "id-b" },
                new Printer { SerialNumber = "S2", IpAddress = "10.0.0.21", InstanceId = "id-c" },
                new Printer { SerialNumber = "S3", IpAddress = "10.0.0.30", InstanceId = "id-d" }
            });

            var sameDevice = new Printer { SerialNumber = "S1", IpAddress = "10.0.0.10" };
            // Serial and address both match, so the stored id is returned and the printer takes
            // the stored verified flag and FirstSeenAt, with LastSeenAt set.
            Assert.Equal("id-a", storage.GetInstanceId(sameDevice));
            Assert.True(sameDevice.IsServerIdentityVerified);
            Assert.Equal(seen, sameDevice.FirstSeenAt);
            Assert.NotNull(sameDevice.LastSeenAt);

            // A serial found only once matches even at a new address.
            Assert.Equal("id-a", storage.GetInstanceId(new Printer { SerialNumber = "S1", IpAddress = "10.0.0.99" }));  // 주소 변경
            // S2 is shared, but serial plus address picks id-c.
            Assert.Equal("id-c", storage.GetInstanceId(new Printer { SerialNumber = "S2", IpAddress = "10.0.0.21" }));
            // The serial is trimmed before matching, so " S3 " finds id-d.
            Assert.Equal("id-d", storage.GetInstanceId(new Printer { SerialNumber = " S3 ", IpAddress = "10.0.0.31" }));

            var ambiguous = new Printer { SerialNumber = "S2", IpAddress = "10.0.0.99", IsServerIdentityVerified = true };
            // S2 at an unknown address has two candidates, so no stored id is chosen.
            var newId = storage.GetInstanceId(ambiguous);
            Assert.True(Guid.TryParse(newId, out _));
            Assert.Equal(newId, ambiguous.InstanceId);
            // A new GUID is written to the printer, and its verified flag is cleared.
            Assert.False(ambiguous.IsServerIdentityVerified);
            // The next unmatched printer gets its own GUID, not the one just issued.
            Assert.NotEqual(newId, storage.GetInstanceId(new Printer { SerialNumber = "S9", IpAddress = "10.0.0.10" }));

            // A printer without a serial is not another one without a serial at a new address.
            var noSerial = new Printer { IpAddress = "10.0.0.40" };
            storage.GetInstanceId(noSerial);
            // The printer is stored by loading the list, appending it and saving, so its id is on
            // disk for the next lookup.
            await storage.SavePrintersAsync((await storage.LoadPrintersAsync()).Append(noSerial));
            Assert.NotEqual(noSerial.InstanceId, storage.GetInstanceId(new Printer { IpAddress = "10.0.0.41" }));

            // 서버 ID 동기화 후에는 같은 장치가 서버 ID를 받음
            var synced = new Printer { SerialNumber = "S3", IpAddress = "10.0.0.30" };
            storage.SyncWithServer(synced, "srv-d");
            Assert.Equal("srv-d", synced.InstanceId);
            Assert.True(synced.IsServerIdentityVerified);
            var again = new Printer { SerialNumber = "S3", IpAddress = "10.0.0.30" };
            // A fresh instance reads from disk, so this shows SyncWithServer saved the server id
            // and the verified flag.
            Assert.Equal("srv-d", NewStorage().GetInstanceId(again));
            Assert.True(again.IsServerIdentityVerified);
        }
    }
}
