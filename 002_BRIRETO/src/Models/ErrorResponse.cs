/*
 * Plain data shapes for the service API: errors, login, current member, contracts, site and
 * department creation, printer registration, collected-data submission and printer lookup. They
 * hold no logic. Property names must line up with the JSON exchanged with the service.
 * Non-nullable strings and lists start as empty values, so an instance built without them has no
 * null strings or lists.
 */
using System;
using System.Collections.Generic;

namespace BRIRETO.Models
{
    // DTO 정의

    public class ErrorResponse
    {
        /// <summary>
        /// Generic failure body: a success flag and an optional message.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
    }
    public class CurrentMemberDto
    {
        // API가 반환하는 실제 필드명과 일치해야 함 (memberId, memberName)
        public int MemberId { get; set; }
        public string MemberName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        /// <summary>
        /// Printer usage is given as CurrentPrinterCount against the MaxPrinters limit.
        /// </summary>
        public int CurrentPrinterCount { get; set; }
        public int MaxPrinters { get; set; }
        public string Role { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }

    // ===== 계약 =====
    public class ContractResponse
    {
        public bool Success { get; set; }
        public bool HasContract { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Contract is nullable, so check it for null alongside HasContract before reading it.
        /// </summary>
        public ContractDto? Contract { get; set; }
    }

    public class ContractDto
    {
        public int Id { get; set; }
        public string? ContractName { get; set; }
        public string? ContractType { get; set; }
        /// <summary>
        /// Allowances, fee and usage figures are all nullable and need checks before arithmetic,
        /// whereas StartDate and EndDate always hold a value.
        /// </summary>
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

    public class ValidateResponse
    {
        public bool Valid { get; set; }
    }
    // ===== Combined Data (FK 자동 연결) =====
    public class CombinedDataSubmitDto
    {
        /// <summary>
        /// Identifies the device by manufacturer, model, serial number and address alongside the
        /// readings. SiteId and SubmittedByMemberId may be null.
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public int? SiteId { get; set; }
        public int? SubmittedByMemberId { get; set; }
        /// <summary>
        /// Both lists start empty, so a submission left unfilled serialises them as empty arrays
        /// rather than null.
        /// </summary>
        public List<CollectedValueDto> OidData { get; set; } = new();
        public List<PageCaptureDto> WebCaptures { get; set; } = new();

        /// <summary>
        /// V096: 수집 시점 response.Bindings JSON (OID → ifDescr binding 매핑).
        /// 대상 웹에서 페이지 구조가 바뀌어 값을 긁지 못하는 경우 폴백용. 없으면 null
        /// (구버전 호환 / OID 바인딩 없는 장비).
        /// </summary>
        public string? OidTextData { get; set; }
    }

    public class CollectedValueDto
    {
        public string Oid { get; set; } = string.Empty;
        /// <summary>
        /// Every reading is carried as text whatever the OID's type, and SnmpVersion is optional.
        /// </summary>
        public string Value { get; set; } = string.Empty;
        public string? SnmpVersion { get; set; }
    }
    public class LoginRequest
    {
        /// <summary>
        /// Both credentials default to empty strings.
        /// </summary>
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    public class LoginResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Member fields and Token are nullable, so a response with Success false may leave them
        /// unset.
        /// </summary>
        public int? MemberId { get; set; }
        public string? MemberName { get; set; }
        public string? Email { get; set; }
        public string? Token { get; set; }
        /// <summary>
        /// Printer usage against the member's limit, plus role and subscription state.
        /// </summary>
        public int CurrentPrinterCount { get; set; }
        public int MaxPrinters { get; set; }
        public string? Role { get; set; }
        public bool IsSubscriptionActive { get; set; }
    }
    public class SiteInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string SiteType { get; set; } = string.Empty;
        public bool IsExisting { get; set; }
    }

    // ===== 부서 정보 =====
    public class DepartmentInfo
    {
        public int Id { get; set; }
        public int SiteId { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsExisting { get; set; }
    }

    // ===== 사이트 생성 요청 =====
    public class CreateSiteRequest
    {
        public int MemberId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string SiteType { get; set; } = string.Empty;  // "Company" | "Individual"
    }

    // ===== 부서 생성 요청 =====
    public class CreateDepartmentRequest
    {
        /// <summary>
        /// A new department names its parent site by SiteId.
        /// </summary>
        public int SiteId { get; set; }
        public string Name { get; set; } = string.Empty;
    }
    public class RegisterPrinterRequest
    {
        public int MemberId { get; set; }
        public int SiteId { get; set; }
        // DepartmentId(>0) or DepartmentName 중 하나 필수.
        public int DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
        /// <summary>
        /// IpAddress, Name, Manufacturer and Model default to empty strings; the remaining
        /// descriptive fields are optional.
        /// </summary>
        public string IpAddress { get; set; } = string.Empty;
        public string? SerialNumber { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? Location { get; set; }
        public string? ComputerName { get; set; }
        public string? InstanceId { get; set; }
    }

    // ===== 조회 API 응답 (중복 방지) =====

    /// <summary>단순 프린터 정보 조회 응답</summary>
    public class PrinterSearchResponse
    {
        /// <summary>TCP 도달 가능 여부 (클라이언트가 직접 TCP 확인 후 채움)</summary>
        public bool IsReachable { get; set; }
        /// <summary>서버에 등록된 프린터인지 여부</summary>
        public bool IsRegisteredOnServer { get; set; }
        /// <summary>
        /// Nullable identifiers of the server-side record.
        /// </summary>
        public int? ServerId { get; set; }
        public string? InstanceId { get; set; }
        /// <summary>서버가 SNMP로 재확인한 제조사 (클라이언트가 SNMP 실패해도 값 사용)</summary>
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? SerialNumber { get; set; }
        /// <summary>시리얼 신뢰도. true=공란 OK, false=가짜값 주의(기재 요청), null=미등록</summary>
        public bool? IsSerialReliable { get; set; }
        /// <summary>
        /// Nullable placement details: site, department, location, printer name, and who registered
        /// and deployed it.
        /// </summary>
        public SiteInfoDetail? SiteInfo { get; set; }
    }

    /// <summary>프린터 사이트 정보 상세</summary>
    public class SiteInfoDetail
    {
        /// <summary>
        /// SiteId and SiteName are always present, while department, location and registration
        /// details are optional.
        /// </summary>
        public int SiteId { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public int? DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
        public string? Location { get; set; }
        /// <summary>기존에 등록된 프린터 이름</summary>
        public string? PrinterName { get; set; }
        public string? RegisteredBy { get; set; }
        public int? RegisteredByMemberId { get; set; }
        public DateTime? RegisteredAt { get; set; }
        public DateTime? DeployedAt { get; set; }

        /// <summary>
        /// 프린터의 공인 IP(IsPublic=1)만. 내부 IP는 미공개(API는 존재하는 그대로 반환).
        /// 종전엔 prm.IpAddress를 그대로 실어 내부IP가 유출됐음(V099 보안 수정).
        /// </summary>
        public string? IpAddress { get; set; }
    }

    /// <summary>시리얼번호 일치 프린터 조회 응답</summary>
    public class PrintersBySerialResponse
    {
        public bool Success { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Defaults to an empty list, so a body without printers still gives an empty collection.
        /// </summary>
        public List<PrintersBySerialItem> Printers { get; set; } = new();
    }

    public class PrintersBySerialItem
    {
        /// <summary>
        /// Unlike the search response, ServerId, IsSerialReliable, SiteId and CreatedAt are
        /// non-nullable here. A field missing from the JSON leaves 0, false or the default date.
        /// </summary>
        public int ServerId { get; set; }
        public string? InstanceId { get; set; }
        public string? SerialNumber { get; set; }
        public bool IsSerialReliable { get; set; }
        /// <summary>별칭 = PrinterId (식별은 PrinterId, name 필드명은 호환 유지)</summary>
        public string? Name { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }

        /// <summary>
        /// 프린터의 공인 IP(IsPublic=1)만. 내부 IP(예: 192.168.x)는 미공개.
        /// 종전엔 prm.IpAddress(항상 내부IP)를 그대로 실어 전 회원 타업체 내부대역이 유출됐음(V100).
        /// </summary>
        public string? IpAddress { get; set; }
        /// <summary>
        /// Status, site, department and location names, and the deployment date arrive as optional
        /// values.
        /// </summary>
        public string? Status { get; set; }
        public int SiteId { get; set; }
        public string? SiteName { get; set; }
        public int? DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
        public string? Location { get; set; }
        public DateTime? DeployedAt { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
