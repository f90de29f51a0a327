/*
 * The counter collection service's client of the web service, registered as a typed HttpClient.
 * Every URL is _baseUrl, which SetBaseUrl keeps free of a trailing slash, plus the path. It looks
 * up a model's OID mappings (GET /api/oid/lookup), read straight into the local models; fetches
 * a printer's contract (GET /api/printers/contract, by InstanceId, else by serial number and
 * site); and uploads one reading as a one-element JSON array to the
 * batch endpoint CounterUploadRoutePolicy gives. JSON goes out under the declared PascalCase names
 * and is read ignoring case, as the desktop ApiService does. A row the server rejects comes back
 * as Success = false with the server's reasons in Message; an error status also gives
 * Success = false with a message, while a transport failure (no connection, timeout) is thrown to
 * the caller, which retries without recording a rejection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BRIRETO.Services.Calculators;
using OjX.Core.Models;

namespace OjX.Core.Services
{
    public class PrinterApiService : IPrinterApiService
    {
        private readonly HttpClient _httpClient;
        private string _baseUrl = string.Empty;

        private static readonly JsonSerializerOptions ApiJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public PrinterApiService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public void SetBaseUrl(string baseUrl)
        {
            _baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Blank inputs, an error status and any exception give a failed result with a message;
        /// a null mapping list becomes empty and a blank SNMP version "SNMPv2c".
        /// </summary>
        public async Task<OidLookupResult?> LookupOidsAsync(string manufacturer, string model)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(model))
                {
                    return new OidLookupResult { Success = false, Message = "제조사와 모델명이 필요합니다." };
                }

                var url = $"{_baseUrl}/api/oid/lookup?manufacturer={Uri.EscapeDataString(manufacturer)}&model={Uri.EscapeDataString(model)}";
                var response = await _httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    return new OidLookupResult { Success = false, Message = "OID 매핑을 찾을 수 없습니다." };
                }

                // The reply's names match the local models, so it is read into them directly.
                var result = await response.Content.ReadFromJsonAsync<OidLookupResult>(ApiJsonOptions);
                if (result == null)
                {
                    return new OidLookupResult { Success = false, Message = "OID 응답이 비어 있습니다." };
                }

                result.OidMappings ??= new List<OidMappingInfo>();
                foreach (var mapping in result.OidMappings.Where(m => string.IsNullOrWhiteSpace(m.SnmpVersion)))
                {
                    mapping.SnmpVersion = "SNMPv2c";
                }
                if (result.TonerCalculation != null)
                {
                    // A blank method name is "Direct"; the id follows the name, so the two agree.
                    if (string.IsNullOrWhiteSpace(result.TonerCalculation.CalculationMethod))
                    {
                        result.TonerCalculation.CalculationMethod = "Direct";
                    }
                    result.TonerCalculation.CalculationMethodId = PrinterDataCalculationEngine.ResolveTonerCalculationMethodId(result.TonerCalculation.CalculationMethod.Trim());
                }
                return result;
            }
            catch (Exception ex)
            {
                return new OidLookupResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// The printer is named by instanceId alone when there is one, else by serialNumber with a
        /// positive siteId; without either no request is made. Null means no contract, an error
        /// status or a failure.
        /// </summary>
        public async Task<PrinterContractInfo?> GetPrinterContractAsync(string? instanceId, string? serialNumber, int? siteId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(instanceId) &&
                    (string.IsNullOrWhiteSpace(serialNumber) || !siteId.HasValue || siteId.Value <= 0))
                {
                    return null;
                }

                var queryParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(instanceId))
                {
                    queryParts.Add("instanceId=" + Uri.EscapeDataString(instanceId));
                }
                else
                {
                    queryParts.Add("serialNumber=" + Uri.EscapeDataString(serialNumber!));
                    queryParts.Add($"siteId={siteId!.Value}");
                }

                var response = await _httpClient.GetAsync(_baseUrl + "/api/printers/contract?" + string.Join("&", queryParts));
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var body = await response.Content.ReadFromJsonAsync<ContractResponseBody>(ApiJsonOptions);
                if (body?.HasContract != true || body.Contract == null)
                {
                    return null;
                }

                var contract = body.Contract;
                return new PrinterContractInfo
                {
                    ContractId = contract.Id,
                    ContractName = contract.ContractName ?? "",
                    ContractType = contract.ContractType ?? "",
                    MonthlyBlackPages = contract.MonthlyBlackPages,
                    MonthlyColorPages = contract.MonthlyColorPages,
                    MonthlyFlatFee = contract.MonthlyFlatFee,
                    FlatFeeDescription = contract.FlatFeeDescription,
                    StartDate = contract.StartDate,
                    EndDate = contract.EndDate,
                    Status = contract.Status ?? "",
                    BaseCount = contract.BaseCount,
                    BillingStartDate = contract.BillingStartDate,
                    UsedBlackPages = contract.UsedBlackPages,
                    UsedColorPages = contract.UsedColorPages
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the row with CounterUploadService.CreateUploadData and posts it as a one-element
        /// array. The result is the server's, except that a rejected row turns it into a failure
        /// whose Message holds the rejection reasons (e.g. "... SubscriptionExpired ...").
        /// </summary>
        public async Task<CounterUploadBatchResult> UploadCounterDataAsync(
            int? memberId,
            int printerId,
            bool isServerIdentityVerified,
            string? instanceId,
            int? siteId,
            string? serialNumber,
            string? computerName,
            string? name,
            string? ipAddress,
            PrinterCounterData? counterData)
        {
            if (counterData == null)
            {
                return new CounterUploadBatchResult
                {
                    Success = false,
                    FailedRecords = 1,
                    Message = "전송할 수집 데이터가 없습니다."
                };
            }

            var row = CounterUploadService.CreateUploadData<CounterUploadData>(
                memberId,
                printerId,
                isServerIdentityVerified,
                instanceId,
                siteId,
                serialNumber,
                computerName,
                name,
                ipAddress,
                counterData);

            var path = CounterUploadRoutePolicy.GetBatchPath(
                string.Equals(row.ClientSchemaVersion, "v2", StringComparison.OrdinalIgnoreCase),
                true);

            var json = JsonSerializer.Serialize(new List<CounterUploadData> { row }, ApiJsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(_baseUrl + "/" + path, content);

            if (!response.IsSuccessStatusCode)
            {
                return new CounterUploadBatchResult
                {
                    Success = false,
                    FailedRecords = 1,
                    Message = await ReadErrorMessageAsync(response),
                    RejectionReasons = new List<string>(),
                    RejectedPrinterIds = new List<int>()
                };
            }

            var result = CounterUploadService.NormalizeBatchResult(
                await response.Content.ReadFromJsonAsync<CounterUploadBatchResult>(ApiJsonOptions));

            bool rejected = result.RejectedRecords > 0 ||
                            result.RejectionReasons!.Count > 0 ||
                            result.RejectedPrinterIds!.Count > 0;
            if (rejected)
            {
                result.Success = false;
                result.Message = result.RejectionReasons!.Count > 0
                    ? string.Join("; ", result.RejectionReasons)
                    : result.Message ?? "Rejected";
            }
            else if (!result.Success && string.IsNullOrWhiteSpace(result.Message))
            {
                result.Message = "업로드 실패";
            }

            return result;
        }

        /// <summary>
        /// The server's Message when the error body is JSON carrying one, else the status name,
        /// e.g. "전송 실패: InternalServerError".
        /// </summary>
        private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response)
        {
            var fallback = $"전송 실패: {response.StatusCode}";
            try
            {
                var content = await response.Content.ReadAsStringAsync();
                var error = JsonSerializer.Deserialize<ErrorBody>(content, ApiJsonOptions);
                return string.IsNullOrWhiteSpace(error?.Message) ? fallback : error.Message;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        // Reply bodies the local models do not match, as the server sends them (the desktop reads
        // the same JSON into BRIRETO.Models.ContractResponse and ErrorResponse).

        private class ContractResponseBody
        {
            public bool HasContract { get; set; }
            public ContractBody? Contract { get; set; }
        }

        private class ContractBody
        {
            public int Id { get; set; }
            public string? ContractName { get; set; }
            public string? ContractType { get; set; }
            public int? MonthlyBlackPages { get; set; }
            public int? MonthlyColorPages { get; set; }
            public decimal? MonthlyFlatFee { get; set; }
            public string? FlatFeeDescription { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public string? Status { get; set; }
            public long? BaseCount { get; set; }
            public DateTime? BillingStartDate { get; set; }
            public int? UsedBlackPages { get; set; }
            public int? UsedColorPages { get; set; }
        }

        private class ErrorBody
        {
            public string? Message { get; set; }
        }
    }
}
