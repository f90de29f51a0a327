/*
 * How a printer model's toner levels become percentages: the level OID and the max OID or fixed
 * capacity of each colour, and the method (CalculationMethodId in the numbering of
 * PrinterDataCalculationEngine.CalculateToner, CalculationMethod its name).
 */
namespace OjX.Core.Models
{
    public class TonerCalculationInfo
    {
        public int CalculationMethodId { get; set; }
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
}
