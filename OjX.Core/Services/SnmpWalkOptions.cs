/*
 * How SnmpPrinterScanner.WalkWithProgressAsync walks a subtree: one GETNEXT per value, or GETBULK
 * requests of BulkMaxRepetitions values each (SNMP v2c only; a v1 walk always uses GETNEXT).
 */
namespace OjX.Core.Services
{
    public enum SnmpWalkExecutionMode
    {
        GetNext,
        GetBulk
    }

    public class SnmpWalkOptions
    {
        public SnmpWalkExecutionMode ExecutionMode { get; set; } = SnmpWalkExecutionMode.GetNext;
        public int BulkMaxRepetitions { get; set; } = 10;
    }
}
