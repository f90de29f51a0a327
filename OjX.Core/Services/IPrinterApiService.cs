/*
 * The web-service calls the counter collection service makes: OID mappings of a model, the
 * contract of a printer and the upload of one reading. PrinterApiService implements it as a
 * typed HttpClient.
 */
using System.Threading.Tasks;
using OjX.Core.Models;

namespace OjX.Core.Services
{
    public interface IPrinterApiService
    {
        void SetBaseUrl(string baseUrl);

        Task<OidLookupResult?> LookupOidsAsync(string manufacturer, string model);

        Task<PrinterContractInfo?> GetPrinterContractAsync(string? instanceId, string? serialNumber, int? siteId);

        Task<CounterUploadBatchResult> UploadCounterDataAsync(
            int? memberId,
            int printerId,
            bool isServerIdentityVerified,
            string? instanceId,
            int? siteId,
            string? serialNumber,
            string? computerName,
            string? name,
            string? ipAddress,
            PrinterCounterData? counterData);
    }
}
