/*
 * Adapts the application's printer model to the core library's counter collector.
 * CollectCountersAsync copies the printer's fields into a new core Printer, passes it to the
 * wrapped core service and returns the reading unchanged. The explicit core interface member
 * passes a core printer straight through, so one instance serves both interfaces.
 */
using System;
using System.Threading.Tasks;
using OjX.Core.Models;
using BRIRETO.Models;
using BRIRETO.Services.Abstractions;
using OjX.Core.Services;
using Printer = BRIRETO.Models.Printer;

namespace BRIRETO.Services
{
    public class CounterCollectionService : ICounterCollectionService, OjX.Core.Services.ICounterCollectionService
    {
        private readonly OjX.Core.Services.CounterCollectionService _coreService;

        public CounterCollectionService()
        {
            // Each instance owns its own core collector, created here without dependencies.
            _coreService = new OjX.Core.Services.CounterCollectionService();
        }

        public async Task<PrinterCounterData> CollectCountersAsync(Printer printer)
        {
            // A new object is built on each call, so anything the core service sets on it does not
            // reach the application's printer; callers take results from the returned data.
            var printerDto = new OjX.Core.Models.Printer
            {
                Id = printer.Id,
                ServerId = printer.ServerId,
                SiteId = printer.SiteId,
                DepartmentId = printer.DepartmentId,
                Name = printer.Name,
                IpAddress = printer.IpAddress,
                Manufacturer = printer.Manufacturer,
                Model = printer.Model,
                SerialNumber = printer.SerialNumber,
                Location = printer.Location,
                ComputerName = printer.ComputerName,
                Community = printer.Community,
                InstanceId = printer.InstanceId,
                IsServerIdentityVerified = printer.IsServerIdentityVerified,
                FirstSeenAt = printer.FirstSeenAt,
                LastSeenAt = printer.LastSeenAt,
                LastOidUpdateAt = printer.LastOidUpdateAt,
                LastCollectedAt = printer.LastCollectedAt,
                Status = printer.Status,
                RegisteredAt = printer.RegisteredAt,
                OidMappings = printer.OidMappings,
                TonerCalculation = printer.TonerCalculation,
                CounterFormula = printer.CounterFormula,
                CounterData = printer.CounterData,
                ContractInfo = printer.ContractInfo
            };

            var result = await _coreService.CollectCountersAsync(printerDto);
            return result;
        }

        /// <summary>
        /// Reached only through the core interface type; no conversion is needed because the
        /// argument is already a core printer.
        /// </summary>
        Task<PrinterCounterData> OjX.Core.Services.ICounterCollectionService.CollectCountersAsync(OjX.Core.Models.Printer printer)
        {
            return _coreService.CollectCountersAsync(printer);
        }
    }
}
