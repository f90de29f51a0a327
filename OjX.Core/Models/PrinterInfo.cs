/*
 * One printer as the add-printer flow sees it: what a search found on the network (address,
 * maker, model, serial), the counters and toner read from it afterwards, and the registration
 * data (server id, site, department, location, instance id) that the location and registration
 * windows write back. CounterDisplayText and TonerDisplayText are derived from the counter and
 * toner properties for the result rows and the matching window. Every value is set before the
 * object is shown, so no change notification is raised.
 */
using System.Collections.Generic;
using System.Globalization;

namespace OjX.Core.Models
{
    public class PrinterInfo
    {
        // Found by the search.
        public string IP { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string? Description { get; set; }

        // Registration data.
        public string Name { get; set; } = string.Empty;
        public int? ServerId { get; set; }
        public string? InstanceId { get; set; }
        public bool IsServerIdentityVerified { get; set; }
        public int? SiteId { get; set; }
        public string? SiteName { get; set; }
        public int? DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
        public string? Location { get; set; }
        public string? ComputerName { get; set; }

        // Counter and toner readings; null when not read.
        public long? TotalCounter { get; set; }
        public long? MonoCounter { get; set; }
        public long? ColorCounter { get; set; }
        public int? TonerBlack { get; set; }
        public int? TonerCyan { get; set; }
        public int? TonerMagenta { get; set; }
        public int? TonerYellow { get; set; }

        // State of the add-printer window's row.
        public bool CollectionSuccess { get; set; }
        public bool HasServerMapping { get; set; }
        public int ServerMappingCount { get; set; }
        public bool NeedsInfoRegistrationForAddPrinter { get; set; }
        public bool IsSelectedForAddPrinter { get; set; }

        /// <summary>
        /// The counters that were read, e.g. "총 12,345 / 흑백 10,000 / 컬러 2,345"; "-" when none was.
        /// </summary>
        public string CounterDisplayText
        {
            get
            {
                var parts = new List<string>();
                if (TotalCounter.HasValue)
                {
                    parts.Add("총 " + TotalCounter.Value.ToString("N0", CultureInfo.CurrentCulture));
                }
                if (MonoCounter.HasValue)
                {
                    parts.Add("흑백 " + MonoCounter.Value.ToString("N0", CultureInfo.CurrentCulture));
                }
                if (ColorCounter.HasValue)
                {
                    parts.Add("컬러 " + ColorCounter.Value.ToString("N0", CultureInfo.CurrentCulture));
                }
                return parts.Count == 0 ? "-" : string.Join(" / ", parts);
            }
        }

        /// <summary>
        /// The toner levels that were read, e.g. "K 80% C 45% M 60% Y 12%"; "-" when none was.
        /// </summary>
        public string TonerDisplayText
        {
            get
            {
                var parts = new List<string>();
                if (TonerBlack.HasValue)
                {
                    parts.Add($"K {TonerBlack.Value}%");
                }
                if (TonerCyan.HasValue)
                {
                    parts.Add($"C {TonerCyan.Value}%");
                }
                if (TonerMagenta.HasValue)
                {
                    parts.Add($"M {TonerMagenta.Value}%");
                }
                if (TonerYellow.HasValue)
                {
                    parts.Add($"Y {TonerYellow.Value}%");
                }
                return parts.Count == 0 ? "-" : string.Join(" ", parts);
            }
        }
    }
}
