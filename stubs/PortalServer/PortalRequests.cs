/*
 * Request bodies the clients post to the stand-in web service, with the names they send
 * (PascalCase; binding ignores case): the counter upload row, sign-in by id and PIN, site and
 * department creation, printer registration and relocation, and the parts of an OID submission the
 * server reads.
 */
using System;
using System.Collections.Generic;

namespace PortalServer
{
    /// <summary>
    /// One counter reading of a batch upload (the clients' CounterUploadData).
    /// </summary>
    public class UploadRow
    {
        public string? ClientSchemaVersion { get; set; }
        public int? MemberId { get; set; }
        public int PrinterId { get; set; }
        public bool IsServerIdentityVerified { get; set; }
        public string? InstanceId { get; set; }
        public int? SiteId { get; set; }
        public string? SerialNumber { get; set; }
        public string? ComputerName { get; set; }
        public string? PrinterName { get; set; }
        public string? IpAddress { get; set; }
        public int? TotalPrintCount { get; set; }
        public int? BlackPrintCount { get; set; }
        public int? ColorPrintCount { get; set; }
        public int? BlackTonerLevel { get; set; }
        public int? CyanTonerLevel { get; set; }
        public int? MagentaTonerLevel { get; set; }
        public int? YellowTonerLevel { get; set; }
        public string? DeviceStatus { get; set; }
        public DateTime CollectedAt { get; set; }
    }

    public class SimpleLoginRequest
    {
        public string? SimpleLoginId { get; set; }
        public string? SimplePassword { get; set; }
    }

    public class CreateSiteRequest
    {
        public int MemberId { get; set; }
        public string? Name { get; set; }
        public string? Address { get; set; }
        public string? SiteType { get; set; }
    }

    public class CreateDepartmentRequest
    {
        public int SiteId { get; set; }
        public string? Name { get; set; }
    }

    public class RegisterPrinterRequest
    {
        public int MemberId { get; set; }
        public int SiteId { get; set; }
        public int DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
        public string? IpAddress { get; set; }
        public string? SerialNumber { get; set; }
        public string? Name { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? Description { get; set; }
        public string? Location { get; set; }
        public string? ComputerName { get; set; }
        public string? InstanceId { get; set; }
    }

    public class RelocatePrinterRequest
    {
        public int PrinterId { get; set; }
        public int NewSiteId { get; set; }
        public int? NewDepartmentId { get; set; }
        public string? NewName { get; set; }
        public string? NewLocation { get; set; }
        public string? NewIpAddress { get; set; }
        public string? Reason { get; set; }
        public string? MovedBy { get; set; }
    }

    /// <summary>
    /// What the server reads of a JSON OID submission (/api/oid/submit), a web page capture
    /// (/api/oid/submit-capture) or a combined submission (/api/oid/submit-combined): the device
    /// names, and the matched mappings where there are any.
    /// </summary>
    public class OidSubmissionRequest
    {
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public OidSubmissionPrinterInfo? PrinterInfo { get; set; }
        public List<object>? Mappings { get; set; }
    }

    public class OidSubmissionPrinterInfo
    {
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
    }
}
