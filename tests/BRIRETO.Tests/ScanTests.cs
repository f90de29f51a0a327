/*
 * Tests of finding printers and walking their MIB against the PrinterAgent stand-in, in process on
 * the loopback addresses 127.0.0.10 to 127.0.0.19. The network sweep runs only inside a network
 * namespace of its own, set up by sweep-in-netns.sh beside this file (a veth pair carrying
 * 10.77.0.0/24); anywhere else that test is skipped, so the machine's real network is never swept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using OjX.Core.Models;
using OjX.Core.Services;
using PrinterAgent;
using Xunit;

namespace BRIRETO.Tests
{
    public class ScanTests
    {
        // An agent answers within milliseconds, but a loaded machine may delay it; a silent
        // address costs the whole timeout.
        private const int AnswerTimeout = 3000;
        private const int SilentTimeout = 300;
        private const int SweepTimeout = 1000;

        private static readonly string[] PrinterTable =
        {
            "1.3.6.1.2.1.1.1.0 OctetString \"Canon iR-ADV C5535 /P\"",
            "1.3.6.1.2.1.1.2.0 ObjectIdentifier 1.3.6.1.4.1.1602.4.7",
            "1.3.6.1.2.1.1.3.0 TimeTicks 12345",
            "1.3.6.1.2.1.25.3.2.1.3.1 OctetString \"Canon iR-ADV C5535\"",
            "1.3.6.1.2.1.43.10.2.1.4.1.1 Counter32 15234",
            "1.3.6.1.2.1.43.5.1.1.17.1 OctetString \"2XK01234\"",
            "1.3.6.1.4.1.1602.1.11.1.3.1.4.101 Integer32 777"
        };

        [Fact]
        public async Task ManualSearchFindsPrinterWithManufacturerModelAndSerial()
        {
            using var agent = StartAgent("127.0.0.10", PrinterTable);

            var result = await new ManualPrinterSearchService(AnswerTimeout).ExecuteAsync(IPAddress.Parse("127.0.0.10"));

            Assert.Equal(ManualPrinterSearchStatus.Success, result.Status);
            Assert.NotNull(result.PrinterInfo);
            Assert.Equal("127.0.0.10", result.PrinterInfo!.IP);
            Assert.Equal("Canon", result.PrinterInfo.Manufacturer);
            Assert.Equal("Canon iR-ADV C5535", result.PrinterInfo.Model);
            Assert.Equal("2XK01234", result.PrinterInfo.SerialNumber);
        }

        [Fact]
        public async Task ManualSearchOfAnAddressWithoutAgentFindsNothing()
        {
            var result = await new ManualPrinterSearchService(SilentTimeout).ExecuteAsync(IPAddress.Parse("127.0.0.11"));

            Assert.Equal(ManualPrinterSearchStatus.NotFound, result.Status);
            Assert.Null(result.PrinterInfo);
        }

        [Theory]
        [InlineData(SnmpWalkExecutionMode.GetNext, VersionCode.V1)]
        [InlineData(SnmpWalkExecutionMode.GetBulk, VersionCode.V2)]
        public async Task WalkOfMib2ReturnsTheAgentsValuesInOrder(SnmpWalkExecutionMode mode, VersionCode version)
        {
            using var agent = StartAgent("127.0.0.12", PrinterTable);
            var counts = new RecordingProgress();
            var options = new SnmpWalkOptions { ExecutionMode = mode, BulkMaxRepetitions = 2 };

            var items = await new SnmpPrinterScanner(AnswerTimeout)
                .WalkWithProgressAsync("127.0.0.12", "public", "1.3.6.1.2.1", version, counts, options);

            var expected = new List<(string Oid, string Value)>
            {
                ("1.3.6.1.2.1.1.1.0", "Canon iR-ADV C5535 /P"),
                ("1.3.6.1.2.1.1.2.0", "1.3.6.1.4.1.1602.4.7"),
                ("1.3.6.1.2.1.1.3.0", "12345"),
                ("1.3.6.1.2.1.25.3.2.1.3.1", "Canon iR-ADV C5535"),
                ("1.3.6.1.2.1.43.5.1.1.17.1", "2XK01234"),
                ("1.3.6.1.2.1.43.10.2.1.4.1.1", "15234")
            };
            Assert.Equal(expected, items);
            Assert.Equal(expected.Count, counts.Values.Last());
        }

        [Fact]
        public async Task WalkOfASilentAddressThrowsTimeout()
        {
            var options = new SnmpWalkOptions { ExecutionMode = SnmpWalkExecutionMode.GetNext };

            await Assert.ThrowsAsync<Lextm.SharpSnmpLib.Messaging.TimeoutException>(() =>
                new SnmpPrinterScanner(SilentTimeout).WalkWithProgressAsync("127.0.0.13", "public", "1.3.6.1.2.1", VersionCode.V1, null, options));
        }

        /// <summary>
        /// In the namespace: a printer on 10.77.0.2, a device without a Printer-MIB on 10.77.0.3,
        /// nothing on the other hosts of 10.77.0.0/24.
        /// </summary>
        [SweepNamespaceFact]
        public async Task SweepFindsThePrinterOnTheTestSubnet()
        {
            using var printer = StartAgent("10.77.0.2", PrinterTable);
            using var other = StartAgent("10.77.0.3", PrinterTable.Where(line => line.StartsWith("1.3.6.1.2.1.1.", StringComparison.Ordinal)));
            var percents = new RecordingProgress();

            var found = await new SnmpPrinterScanner(SweepTimeout)
                .ScanPrintersAsync(new Progress<string>(), percents, VersionCode.V1);

            var only = Assert.Single(found);
            Assert.Equal("10.77.0.2", only.IP);
            Assert.Equal("Canon", only.Manufacturer);
            Assert.Equal("2XK01234", only.SerialNumber);
            Assert.Equal(100, percents.Values.Last());
        }

        private static SnmpAgent StartAgent(string address, IEnumerable<string> table)
        {
            var agent = new SnmpAgent(IPAddress.Parse(address), table);
            agent.Start();
            return agent;
        }

        /// <summary>Keeps every value reported, on the reporting thread.</summary>
        private sealed class RecordingProgress : IProgress<int>
        {
            public List<int> Values { get; } = new List<int>();

            public void Report(int value)
            {
                lock (Values)
                {
                    Values.Add(value);
                }
            }
        }
    }

    /// <summary>
    /// Runs a test only inside the sweep's own network namespace: BRIRETO_SWEEP_NETNS is 1 and the
    /// only interfaces up besides loopback are the veth pair brsw0/brsw1 holding 10.77.0.x
    /// addresses alone. Anywhere else the test is skipped.
    /// </summary>
    public sealed class SweepNamespaceFactAttribute : FactAttribute
    {
        public SweepNamespaceFactAttribute()
        {
            if (!IsInSweepNamespace())
            {
                Skip = "Runs only in its own network namespace (tests/BRIRETO.Tests/sweep-in-netns.sh).";
            }
        }

        private static bool IsInSweepNamespace()
        {
            if (Environment.GetEnvironmentVariable("BRIRETO_SWEEP_NETNS") != "1")
            {
                return false;
            }

            var up = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();
            var addresses = up
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)
                .ToList();

            return up.Count == 2
                && up.All(ni => ni.Name == "brsw0" || ni.Name == "brsw1")
                && addresses.Count > 0
                && addresses.All(ua => ua.Address.ToString().StartsWith("10.77.0.", StringComparison.Ordinal) && ua.PrefixLength == 24);
        }
    }
}
