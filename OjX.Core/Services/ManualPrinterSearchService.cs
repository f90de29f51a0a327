/*
 * Searches one address typed by the user. It asks the address over SNMP v1 for what identifies a
 * printer (sysObjectID, sysDescr, hrDeviceDescr, the Printer-MIB serial number), and over v2c when
 * v1 finds nothing, and reports Success with the printer, NotFound when nothing answering as a
 * printer is there, or Error with the reason when the search itself fails.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using OjX.Core.Models;

namespace OjX.Core.Services
{
    public class ManualPrinterSearchService
    {
        private readonly SnmpPrinterScanner _scanner;

        /// <param name="timeoutMilliseconds">How long each SNMP request waits for its answer.</param>
        public ManualPrinterSearchService(int timeoutMilliseconds = 2000)
        {
            _scanner = new SnmpPrinterScanner(timeoutMilliseconds);
        }

        public async Task<ManualPrinterSearchResult> ExecuteAsync(IPAddress address)
        {
            try
            {
                var printer = await SnmpPrinterScanner.RunBlocking(() =>
                    _scanner.IdentifyPrinter(address, VersionCode.V1)
                    ?? _scanner.IdentifyPrinter(address, VersionCode.V2)).ConfigureAwait(false);

                if (printer == null)
                {
                    return new ManualPrinterSearchResult
                    {
                        Status = ManualPrinterSearchStatus.NotFound,
                        ErrorMessage = $"{address}에서 SNMP에 응답하는 프린터를 찾지 못했습니다."
                    };
                }

                return new ManualPrinterSearchResult
                {
                    Status = ManualPrinterSearchStatus.Success,
                    PrinterInfo = printer
                };
            }
            catch (Exception ex)
            {
                return new ManualPrinterSearchResult
                {
                    Status = ManualPrinterSearchStatus.Error,
                    ErrorMessage = ex.Message
                };
            }
        }
    }
}
