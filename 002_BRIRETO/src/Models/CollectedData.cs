/*
 * What the printer-info registration gathers and matches: one walked OID value (CollectedValue),
 * the walk's depth (SearchMode), the result of matching the walked values against the functions a
 * user entered (MatchingResult), and the choice made in PrinterSelectionWindow.
 */
using System.Collections.Generic;

namespace BRIRETO.Models
{
    public enum SearchMode
    {
        Basic
    }

    public class CollectedValue
    {
        public string Oid { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string RawValue { get; set; } = string.Empty;
        public string SnmpVersion { get; set; } = string.Empty;
    }

    public class MatchingResult
    {
        public List<MatchedOidItem> MatchedItems { get; set; } = new();
        public List<UnmatchedOidItem>? UnmatchedItems { get; set; }
        public List<CollectedValue> AllCollectedData { get; set; } = new();
    }

    public class MatchedOidItem
    {
        public bool IsMatched { get; set; }
        public string FunctionName { get; set; } = string.Empty;
        public string Oid { get; set; } = string.Empty;
        public string SnmpVersion { get; set; } = string.Empty;
        public string UserInputValue { get; set; } = string.Empty;
        public string? SerialNumber { get; set; }
    }

    public class UnmatchedOidItem
    {
        public string FunctionName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string UserInputValue { get; set; } = string.Empty;
        public string FailReason { get; set; } = string.Empty;
    }

    public enum PrinterSelectionAction
    {
        None,
        Move,
        Install,
        New
    }
}
