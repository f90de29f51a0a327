/*
 * Stand-in for the database of the web service ("BRIRETOWeb"): the records the data file seeds
 * (members, sites, departments, printers, OID mappings per model, the OID function catalogue,
 * contracts) and what the server adds while it runs (uploaded readings, OID submissions, sign-in
 * sessions, issued sign-in form tokens). One instance lives per server; every handler works on it
 * under its Sync lock. A member's subscription is the program's licence: with
 * IsSubscriptionActive false the server refuses the member's uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PortalServer
{
    public class PortalData
    {
        public List<MemberRecord> Members { get; set; } = new();
        public List<SiteRecord> Sites { get; set; } = new();
        public List<DepartmentRecord> Departments { get; set; } = new();
        public List<PrinterRecord> Printers { get; set; } = new();
        public List<OidModelRecord> OidModels { get; set; } = new();
        public List<OidFunctionRecord> OidFunctions { get; set; } = new();
        public List<ContractRecord> Contracts { get; set; } = new();

        // Held in memory only, never read from the data file.
        internal List<ReadingRecord> Readings { get; } = new();
        internal int SubmissionCount { get; set; }
        internal Dictionary<string, int> Sessions { get; } = new();
        internal HashSet<string> FormTokens { get; } = new();
        internal object Sync { get; } = new();

        private static readonly JsonSerializerOptions FileJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        public static PortalData Load(string dataFile)
        {
            var json = File.ReadAllText(dataFile);
            return JsonSerializer.Deserialize<PortalData>(json, FileJsonOptions)
                ?? throw new InvalidDataException($"Empty data file: {dataFile}");
        }

        internal MemberRecord? FindMember(int memberId)
        {
            return Members.FirstOrDefault(m => m.Id == memberId);
        }

        internal SiteRecord? FindSite(int siteId)
        {
            return Sites.FirstOrDefault(s => s.Id == siteId);
        }

        internal DepartmentRecord? FindDepartment(int? departmentId)
        {
            return departmentId.HasValue ? Departments.FirstOrDefault(d => d.Id == departmentId.Value) : null;
        }

        /// <summary>
        /// Printers that are not deleted; inactive ones (moved away) are included.
        /// </summary>
        internal IEnumerable<PrinterRecord> LivePrinters()
        {
            return Printers.Where(p => !p.IsDeleted);
        }

        internal static int NextId(IEnumerable<int> ids)
        {
            return ids.DefaultIfEmpty(0).Max() + 1;
        }
    }

    public class MemberRecord
    {
        public int Id { get; set; }
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>8 digits.</summary>
        public string SimpleLoginId { get; set; } = string.Empty;
        /// <summary>6 digits.</summary>
        public string SimplePin { get; set; } = string.Empty;
        public string Role { get; set; } = "Member";
        public int MaxPrinters { get; set; }
        /// <summary>Paid subscription (the program's licence). False refuses uploads.</summary>
        public bool IsSubscriptionActive { get; set; }
    }

    public class SiteRecord
    {
        public int Id { get; set; }
        public int MemberId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        /// <summary>"Company" or "Individual".</summary>
        public string SiteType { get; set; } = "Company";
    }

    public class DepartmentRecord
    {
        public int Id { get; set; }
        public int SiteId { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class PrinterRecord
    {
        public int Id { get; set; }
        public int MemberId { get; set; }
        public int SiteId { get; set; }
        public int? DepartmentId { get; set; }
        public string InstanceId { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? IpAddress { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? SerialNumber { get; set; }
        public string? Location { get; set; }
        public string? ComputerName { get; set; }
        /// <summary>False once the printer was moved to another site (a new record took over).</summary>
        public bool IsActive { get; set; } = true;
        public bool IsDeleted { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? DeployedAt { get; set; }
    }

    /// <summary>
    /// The OID mappings, toner calculation and counter formula of one printer model.
    /// </summary>
    public class OidModelRecord
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public List<OidMappingRecord> OidMappings { get; set; } = new();
        public TonerCalculationRecord? TonerCalculation { get; set; }
        /// <summary>CounterFormula JSON, handed out as a string.</summary>
        public string? CounterFormula { get; set; }
    }

    public class OidMappingRecord
    {
        public int OidFunctionId { get; set; }
        public string FunctionName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Oid { get; set; } = string.Empty;
        public string SnmpVersion { get; set; } = "SNMPv2c";
        public int Priority { get; set; }
        public string? DataType { get; set; }
        public string? Unit { get; set; }
        public string? TonerCalculationMethod { get; set; }
    }

    public class TonerCalculationRecord
    {
        public string CalculationMethod { get; set; } = "Direct";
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

    public class OidFunctionRecord
    {
        public int OidFunctionId { get; set; }
        public string FunctionName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string? DataType { get; set; }
        public string? Unit { get; set; }
    }

    public class ContractRecord
    {
        public int Id { get; set; }
        public int PrinterId { get; set; }
        public string ContractName { get; set; } = string.Empty;
        public string ContractType { get; set; } = string.Empty;
        public int? MonthlyBlackPages { get; set; }
        public int? MonthlyColorPages { get; set; }
        public decimal? MonthlyFlatFee { get; set; }
        public string? FlatFeeDescription { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Status { get; set; } = "Active";
        public long? BaseCount { get; set; }
        public DateTime? BillingStartDate { get; set; }
        public int? UsedBlackPages { get; set; }
        public int? UsedColorPages { get; set; }
    }

    /// <summary>
    /// One accepted counter reading; a printer keeps one per day of CollectedAt.
    /// </summary>
    internal class ReadingRecord
    {
        public int PrinterId { get; set; }
        public DateTime CollectedAt { get; set; }
        public UploadRow Row { get; set; } = new();
    }
}
