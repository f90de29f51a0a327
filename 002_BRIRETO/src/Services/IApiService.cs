/*
 * The web-service calls the desktop client makes through an interface, as the view models and
 * services use them. ApiService implements it; its failures come back as false, null, an empty
 * list or a result with Success = false, never as exceptions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BRIRETO.Models;
using OjX.Core.Models;

namespace BRIRETO.Services
{
    /// <summary>
    /// API 통신 서비스 인터페이스
    /// </summary>
    public interface IApiService
    {
        Task<LoginResponse?> SimpleLoginAsync(string simpleLoginId, string simplePassword);
        Task<LoginResponse?> LoginAsync(string email, string password);

        Task<bool> SendPrinterDataAsync(PrinterDataDto data);
        Task<BatchUploadResult> SendLegacyBatchPrinterDataAsync(List<PrinterDataDto> dataList);
        Task<BatchUploadResult> SendV2BatchPrinterDataAsync(List<PrinterDataDto> dataList);

        Task<PrinterContractInfo?> GetPrinterContractAsync(string? instanceId = null, string? serialNumber = null, int? siteId = null);

        Task<OidLookupResponse?> LookupOidsAsync(string manufacturer, string model);
        Task<PrinterDataSubmitResponseDto?> SubmitPrinterDataAsync(PrinterDataSubmitRequestDto request);
        Task<List<OidFunctionDto>> GetOidFunctionsAsync();
        Task<PrinterDataSubmitResponseDto?> SubmitCombinedDataAsync(CombinedDataSubmitDto request);

        Task<RegisterPrinterResponse?> RegisterPrinterAsync(RegisterPrinterRequest request);
        Task<PrinterSearchResponse?> SearchPrinterByIpAsync(string ipAddress);
        Task<PrintersBySerialResponse?> SearchPrintersBySerialAsync(string serialNumber, int memberId);
        Task<RelocatePrinterResponse> RelocatePrinterAsync(int printerId, RelocatePrinterRequest request);

        Task<List<SiteInfo>> GetSitesAsync(int memberId);
        Task<List<DepartmentInfo>> GetDepartmentsAsync(int siteId);
        Task<SiteInfo?> CreateSiteAsync(CreateSiteRequest request);
        Task<DepartmentInfo?> CreateDepartmentAsync(CreateDepartmentRequest request);
    }
}
