/*
 * Data shapes of the service API that the desktop client reads and writes beside those in
 * ErrorResponse.cs: the counter upload row and batch answer (the shared OjX upload types, named
 * for the app), the OID lookup answer with its mappings and toner calculation, the OID function
 * catalogue, web page captures, printer registration and relocation. They hold no logic; property
 * names line up with the JSON exchanged with the service.
 */
using System.Collections.Generic;
using OjX.Core.Models;

namespace BRIRETO.Models
{
    // ===== 카운터 업로드 =====

    /// <summary>
    /// One counter upload row, built by CounterUploadService.CreateUploadData.
    /// </summary>
    public class PrinterDataDto : CounterUploadData
    {
    }

    /// <summary>
    /// The batch endpoints' answer; ApiService keeps the instance it reads.
    /// </summary>
    public class BatchUploadResult : CounterUploadBatchResult
    {
    }

    // ===== OID 조회 =====

    public class OidLookupResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// How the server matched the model (shown in status and diagnostic texts).
        /// </summary>
        public string? MatchType { get; set; }
        /// <summary>
        /// Null when the reply has no list; callers fall back to an empty sequence.
        /// </summary>
        public List<OidMappingDto>? OidMappings { get; set; }
        public TonerCalculationDto? TonerCalculation { get; set; }
        /// <summary>
        /// CounterFormula JSON ({"BlackItems":[...],"ColorItems":[...]}), stored on the printer as is.
        /// </summary>
        public string? CounterFormula { get; set; }
    }

    public class OidMappingDto
    {
        public int OidFunctionId { get; set; }
        public string? FunctionName { get; set; }
        public string? DisplayName { get; set; }
        public string? Category { get; set; }
        public string? Oid { get; set; }
        /// <summary>"SNMPv1" or "SNMPv2c"; blank means SNMPv2c.</summary>
        public string? SnmpVersion { get; set; }
        public int Priority { get; set; }
        public string? DataType { get; set; }
        public string? Unit { get; set; }
        public string? TonerCalculationMethod { get; set; }
    }

    public class TonerCalculationDto
    {
        /// <summary>Method name (e.g. "MaxAndCurrent"); blank means "Direct".</summary>
        public string? CalculationMethod { get; set; }
        public string? BlackTonerLevelOid { get; set; }
        public string? BlackTonerMaxOid { get; set; }
        public int? BlackMaxCapacity { get; set; }
        public string? CyanTonerLevelOid { get; set; }
        public string? CyanTonerMaxOid { get; set; }
        public int? CyanMaxCapacity { get; set; }
        public string? MagentaTonerLevelOid { get; set; }
        public string? MagentaTonerMaxOid { get; set; }
        public int? MagentaMaxCapacity { get; set; }
        public string? YellowTonerLevelOid { get; set; }
        public string? YellowTonerMaxOid { get; set; }
        public int? YellowMaxCapacity { get; set; }
        public string? Notes { get; set; }
    }

    // ===== OID 함수 목록 =====

    public class OidFunctionsResponse
    {
        public bool Success { get; set; }
        public List<OidFunctionDto> OidFunctions { get; set; } = new();
    }

    public class OidFunctionDto
    {
        public int OidFunctionId { get; set; }
        public string FunctionName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>"Counter", "Toner" or "Status".</summary>
        public string Category { get; set; } = string.Empty;
        public string? DataType { get; set; }
        public string? Unit { get; set; }
    }

    // ===== 웹 페이지 캡처 =====

    public class PageCaptureDto
    {
        public int PageNumber { get; set; }
        public string PageTitle { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>JPEG screenshot as Base64.</summary>
        public string ScreenshotBase64 { get; set; } = string.Empty;
        public string HtmlContent { get; set; } = string.Empty;
    }

    public class WebPageCaptureSubmitDto
    {
        /// <summary>
        /// Checked against OidSubmissionManufacturerPolicy before the capture is sent.
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;
    }

    // ===== 프린터 등록 =====

    public class RegisterPrinterResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// The server id of the registered printer; null when the server does not send it.
        /// </summary>
        public int? PrinterId { get; set; }
        public string? InstanceId { get; set; }
        /// <summary>
        /// The printer as the server stored it, when echoed.
        /// </summary>
        public RegisteredPrinterDto? Printer { get; set; }
    }

    public class RegisteredPrinterDto
    {
        public int ServerId { get; set; }
        public int SiteId { get; set; }
        public string? SiteName { get; set; }
        public int? DepartmentId { get; set; }
        public string? Location { get; set; }
    }

    // ===== 프린터 이동 =====

    public class RelocatePrinterRequest
    {
        /// <summary>
        /// Set by ApiService.RelocatePrinterAsync to the id in the URL.
        /// </summary>
        public int PrinterId { get; set; }
        public int NewSiteId { get; set; }
        public int? NewDepartmentId { get; set; }
        public string? NewName { get; set; }
        public string? NewLocation { get; set; }
        public string? NewIpAddress { get; set; }
        public string? Reason { get; set; }
        /// <summary>The computer name the move was made from.</summary>
        public string? MovedBy { get; set; }
    }

    public class RelocatePrinterResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// True when the server changed the record in place (Printer); otherwise it created a new
        /// record (NewPrinter) whose ids replace the local identity.
        /// </summary>
        public bool IsUpdate { get; set; }
        public RelocatedPrinterDto? Printer { get; set; }
        public RelocatedPrinterDto? NewPrinter { get; set; }
    }

    public class RelocatedPrinterDto
    {
        public int Id { get; set; }
        public string? InstanceId { get; set; }
        public int SiteId { get; set; }
        public int? DepartmentId { get; set; }
        public string? Location { get; set; }
        public string? Name { get; set; }
    }
}
