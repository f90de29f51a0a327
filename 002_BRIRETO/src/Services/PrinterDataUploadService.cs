/*
 * Sends one printer's SNMP matching result to the server in a single request and turns the reply
 * into an UploadResult. UploadMatchedDataAsync keeps only matched items that have an OID and
 * requires a manufacturer and model. It packs every collected value into gzip-compressed,
 * Base64-encoded tab-separated text, converts the unmatched items, and adds the logged-in member
 * id when a session exists. Every failure, including a missing reply or an exception, comes back
 * as a result with Success false rather than being thrown. The classes below are the request and
 * response shapes for that call.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using OjX.Core.Models;
using BRIRETO.Models;

namespace BRIRETO.Services
{
    /// <summary>
    /// 프린터 데이터 업로드 서비스
    /// </summary>
    public class PrinterDataUploadService
    {
        private readonly IApiService _apiService;

        public PrinterDataUploadService(IApiService apiService)
        {
            _apiService = apiService;
        }

        /// <summary>
        /// 매칭 결과 + 원본 데이터 서버 업로드
        /// 서버의 참조 데이터와 비교하여 OID 매핑 갱신
        /// </summary>
        public async Task<UploadResult> UploadMatchedDataAsync(PrinterInfo printerInfo, MatchingResult matchingResult)
        {
            // Matched items with a null or empty OID are dropped first. Without a session the
            // member id is null, and the request is still sent.
            try
            {
                // 매칭된 OID만 필터링
                var matchedMappings = matchingResult.MatchedItems
                    .Where(m => m.IsMatched && !string.IsNullOrEmpty(m.Oid))
                    .ToList();

                // 로그인된 회원 ID 가져오기
                int? memberId = SessionManager.Instance.GetCurrentSession()?.MemberId;

                // 제조사/모델 필수 확인 (서버 DB 제약: NOT NULL)
                var submitManufacturer = printerInfo.Manufacturer ?? string.Empty;
                // Null becomes empty so the check below catches null, empty and whitespace alike.
                // Values are trimmed only where they go into the request; the compressed data
                // receives them untrimmed.
                var submitModel = printerInfo.Model ?? string.Empty;

                // Returns before compressing anything or calling the server.
                if (string.IsNullOrWhiteSpace(submitManufacturer) || string.IsNullOrWhiteSpace(submitModel))
                {
                    return new UploadResult
                    {
                        Success = false,
                        OidRegistered = false,
                        MatchedCount = 0,
                        Message = "제조사 또는 모델을 입력해주세요."
                    };
                }

                // === 원본 데이터 gzip 압축 ===
                var compressedRawData = CompressAndEncode(
                    matchingResult.AllCollectedData,
                    submitManufacturer,
                    submitModel,
                    printerInfo.SerialNumber,
                    printerInfo.IP
                );

                // === 미매칭 항목 변환 ===
                var unmatchedItems = matchingResult.UnmatchedItems?.Select(u => new UnmatchedItemSubmitDto
                {
                    FunctionName = u.FunctionName,
                    DisplayName = u.DisplayName,
                    UserInputValue = u.UserInputValue,
                    FailReason = u.FailReason
                }).ToArray() ?? Array.Empty<UnmatchedItemSubmitDto>();

                // 서버 API 호출
                var request = new PrinterDataSubmitRequestDto
                {
                    PrinterInfo = new PrinterInfoSubmitDto
                    {
                        Manufacturer = submitManufacturer.Trim(),
                        Model = submitModel.Trim(),
                        SerialNumber = printerInfo.SerialNumber?.Trim(),
                        IpAddress = printerInfo.IP?.Trim(),
                        SiteId = printerInfo.SiteId,
                        DepartmentId = null,
                        Name = (submitManufacturer.Trim() + " " + submitModel.Trim()).Trim(),
                        Description = printerInfo.Description,
                        ComputerName = printerInfo.ComputerName,
                        InstanceId = printerInfo.InstanceId,
                        TonerCalculationMethod = 0, // OID 매칭 방식 (TonerPercent)
                        IsColorPrinter = null
                    },
                    Mappings = matchedMappings.Select(m => new MappingItemSubmitDto
                    {
                        FunctionName = m.FunctionName,
                        Oid = m.Oid,
                        SnmpVersion = m.SnmpVersion,
                        RawValue = m.UserInputValue,
                        SerialNumber = m.SerialNumber // 인스턴스별 시리얼넘버
                    }).ToArray(),
                    UnmatchedItems = unmatchedItems,
                    CompressedRawData = compressedRawData,
                    MemberId = memberId
                };

                // The printer name joins the trimmed manufacturer and model with a space, so "HP"
                // and "LaserJet 400" give "HP LaserJet 400". The toner method is always 0, and the
                // department and color flags are always null.
                var response = await _apiService.SubmitPrinterDataAsync(request);

                // A null response maps to Success false with a fixed no-reply message. Otherwise
                // the server's flags, count and message are passed through.
                return new UploadResult
                {
                    Success = response?.Success ?? false,
                    OidRegistered = response?.OidRegistered ?? false,
                    MatchedCount = response?.MatchedCount ?? 0,
                    Message = response?.Message ?? "서버 응답이 없습니다"
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the session lookup, compression or the API call all end here,
                // with the exception message appended.
                return new UploadResult
                {
                    Success = false,
                    OidRegistered = false,
                    MatchedCount = 0,
                    Message = $"업로드 실패: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 수집된 원본 데이터를 gzip 압축 + Base64 인코딩
        /// </summary>
        private string CompressAndEncode(List<CollectedValue> data, string manufacturer, string model, string? serialNumber, string? ipAddress)
        {
            // A header plus one row per collected value. The printer identity repeats on every
            // row, so each row stands on its own. Tabs or line breaks inside values are written
            // unchanged.
            var tsv = new System.Text.StringBuilder();
            tsv.AppendLine("Manufacturer\tModel\tSerialNumber\tIPAddress\tOID\tValue\tRawValue\tSnmpVersion");

            foreach (var item in data)
            {
                // A null serial number or IP becomes an empty field between tabs.
                tsv.AppendLine($"{manufacturer}\t{model}\t{serialNumber}\t{ipAddress}\t{item.Oid}\t{item.Value}\t{item.RawValue}\t{item.SnmpVersion}");
            }

            using var sourceStream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(tsv.ToString()));
            using var compressedStream = new System.IO.MemoryStream();
            // The gzip stream must be disposed before ToArray so that it flushes its final block
            // and footer. MemoryStream.ToArray still works after the gzip stream has closed
            // compressedStream.
            using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Compress))
            {
                sourceStream.CopyTo(gzipStream);
            }
            // Base64 lets the binary gzip data travel as a JSON string property.
            return Convert.ToBase64String(compressedStream.ToArray());
        }

    }

    /// <summary>
    /// 업로드 결과
    /// </summary>
    public class UploadResult
    {
        public bool Success { get; set; }
        public bool OidRegistered { get; set; }
        public int MatchedCount { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 서버 API 요청 DTO (PrinterDataSubmissionDto와 매칭)
    /// </summary>
    public class PrinterDataSubmitRequestDto
    {
        /// <summary>
        /// Null when no session existed at upload time.
        /// </summary>
        public int? MemberId { get; set; }
        public PrinterInfoSubmitDto PrinterInfo { get; set; } = new();
        public MappingItemSubmitDto[] Mappings { get; set; } = Array.Empty<MappingItemSubmitDto>();
        public UnmatchedItemSubmitDto[] UnmatchedItems { get; set; } = Array.Empty<UnmatchedItemSubmitDto>();
        /// <summary>
        /// Base64 of the gzip-compressed UTF-8 tab-separated text built by CompressAndEncode.
        /// </summary>
        public string CompressedRawData { get; set; } = string.Empty;
    }

    /// <summary>
    /// 프린터 정보 DTO
    /// </summary>
    public class PrinterInfoSubmitDto
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string? SerialNumber { get; set; }
        public string? IpAddress { get; set; }
        public int? SiteId { get; set; }
        public int? DepartmentId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>원본 Win32 ComputerName.</summary>
        public string? ComputerName { get; set; }
        public string? InstanceId { get; set; }
        public int? TonerCalculationMethod { get; set; }
        public bool? IsColorPrinter { get; set; }
    }

    /// <summary>
    /// 매칭된 OID 매핑 DTO (서버 MappingItemDto와 매칭)
    /// </summary>
    public class MappingItemSubmitDto
    {
        public string FunctionName { get; set; } = string.Empty;
        public string Oid { get; set; } = string.Empty;
        /// <summary>
        /// The "v2c" default applies only when nothing is assigned. UploadMatchedDataAsync always
        /// assigns the matched item's SnmpVersion.
        /// </summary>
        public string SnmpVersion { get; set; } = "v2c"; // Default: SNMPv2c
        public string RawValue { get; set; } = string.Empty;
        public string? SerialNumber { get; set; } // 인스턴스별 시리얼넘버
    }

    /// <summary>
    /// 미매칭 항목 DTO
    /// </summary>
    public class UnmatchedItemSubmitDto
    {
        public string FunctionName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string UserInputValue { get; set; } = string.Empty;
        public string FailReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// 서버 API 응답 DTO
    /// </summary>
    public class PrinterDataSubmitResponseDto
    {
        public bool Success { get; set; }
        public bool OidRegistered { get; set; }
        public int MatchedCount { get; set; }
        public int SubmissionId { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
