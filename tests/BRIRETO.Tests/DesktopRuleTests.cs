/*
 * Rules of the desktop app's WPF-free service layer (linked from 002_BRIRETO/src/Services) and of the
 * calculation strategies OjX.Core compiles from it: values decoded per manufacturer through
 * SnmpDecoderFactory, the custom formula strategy and the used-amount toner percentage, the OID
 * report's escapes, the file log switched on at run time, and the old registry's matching of
 * printers without a serial. The registry test sets XDG_DATA_HOME (LocalApplicationData), so the
 * class sits in DataDirCollection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRIRETO.Services;
using BRIRETO.Services.Calculators;
using BRIRETO.Services.Decoders;
using OjX.Core.Models;
using Xunit;

namespace BRIRETO.Tests
{
    [Collection(DataDirCollection.Name)]
    public class DesktopRuleTests
    {
        [Fact]
        public void DecodersKeepTextAsTextAndReadIntegersBigEndian()
        {
            var factory = new SnmpDecoderFactory();
            byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

            // HP: a serial keeps its form; a maker name becomes "HP".
            Assert.Equal("CNB1234567", factory.Decode("HP", "", Ascii("CNB1234567")));
            Assert.Equal("HP LaserJet Pro M404", factory.Decode("HP", "", Ascii("Hewlett-Packard LaserJet Pro M404")));
            // Konica Minolta: a four-byte counter in network order, and a model name.
            Assert.Equal("300", factory.Decode("Konica Minolta", "", new byte[] { 0x00, 0x00, 0x01, 0x2C }));
            Assert.Equal("bizhub C458", factory.Decode("Konica Minolta", "", Ascii("bizhub C458")));
            // Xerox: a short model name stays text.
            Assert.Equal("C70", factory.Decode("Xerox", "", Ascii("C70")));
        }

        [Fact]
        public void CustomFormulaUsesWholeKeysAndReportsFailureAsNoValue_UsedTonerGivesTheRemainder()
        {
            // TonerLevel comes first and is a prefix of TonerLevelMax.
            var raw = new Dictionary<string, int?> { ["TonerLevel"] = 450, ["TonerLevelMax"] = 1500 };

            Assert.Equal(30, new CustomFormulaCalculationStrategy(null, "OID_TonerLevel * 100 / OID_TonerLevelMax").CalculateToner(raw));
            Assert.Null(new CustomFormulaCalculationStrategy(null, "OID_TonerLevel * / 100").CalculateToner(raw));
            Assert.Throws<FormatException>(() => new PrinterDataCalculationEngine().Calculate(5, raw, "OID_TonerLevel +"));

            Assert.Equal(70, TonerCalculator.CalculateTonerPercentFromUsed(300, 1000));
        }

        [Fact]
        public void OidReportReadsBackABackslashBeforeALetter()
        {
            var mapping = new OidMappingInfo { Oid = "1.3.6.1.2.1.1.5.0", FunctionName = "SysName", SnmpVersion = "SNMPv2c" };
            var value = @"C:\new\table" + "\tend";
            var (tsv, compressed) = PrinterOidTsvService.CreateTsvAndCompress("Brother", "HL-L8360CDW", "S1", "127.0.0.2",
                new Dictionary<OidMappingInfo, string> { [mapping] = value });

            var request = PrinterOidTsvService.ParseTsvToSubmitRequest(tsv, "Brother", "HL-L8360CDW", "S1", "127.0.0.2", compressed);

            Assert.Equal(value, request.Mappings.Single(m => m.Oid == mapping.Oid).RawValue);
        }

        [Fact]
        public void FileLogSwitchedOnAtRunTimeMakesItsFolder()
        {
            var logs = Path.Combine(AppContext.BaseDirectory, "Logs");
            if (Directory.Exists(logs)) Directory.Delete(logs, true);

            FileLogger.IsEnabled = true;
            try
            {
                FileLogger.Log("runtime switch");
            }
            finally
            {
                FileLogger.IsEnabled = false;
            }

            Assert.Contains("runtime switch", File.ReadAllText(Assert.Single(Directory.GetFiles(logs))));
            Directory.Delete(logs, true);
        }

        [Fact]
        public void RegistryGivesPrintersWithoutASerialTheirOwnIds()
        {
            var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brireto-registry-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            try
            {
#pragma warning disable CS0618 // obsolete, kept for the old file that MigrateFromRegistryAsync reads
                var registry = new LocalPrinterRegistry();
#pragma warning restore CS0618
                var first = registry.GetOrAssignInstanceId(null!, "10.0.0.40");

                Assert.NotEqual(first, registry.GetOrAssignInstanceId(null!, "10.0.0.41"));
                Assert.Equal(first, registry.GetOrAssignInstanceId(null!, "10.0.0.40"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                Directory.Delete(dir, true);
            }
        }
    }
}
