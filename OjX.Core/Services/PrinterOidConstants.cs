/*
 * The standard OIDs used to identify a printer, and the printer makers the app supports with
 * their IANA private enterprise numbers (the arc after 1.3.6.1.4.1 in a sysObjectID). The makers
 * and their aliases are the ones the SNMP decoders list. A name matches a maker when its words
 * begin with the words of one of the maker's names ("HP Inc." is HP, "KONICA MINOLTA" is Konica
 * Minolta), or when both are equal once spaces and punctuation are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace OjX.Core.Services
{
    public static class PrinterOidConstants
    {
        internal const string SysDescr = "1.3.6.1.2.1.1.1.0";
        internal const string SysObjectId = "1.3.6.1.2.1.1.2.0";
        internal const string HrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3.1";
        internal const string PrinterMib = "1.3.6.1.2.1.43";
        internal const string PrtGeneralSerialNumber = "1.3.6.1.2.1.43.5.1.1.17.1";

        private const string EnterprisesPrefix = "1.3.6.1.4.1.";

        private static readonly Regex EnterpriseArcPattern =
            new Regex(@"(?<![0-9])1\.3\.6\.1\.4\.1\.([0-9]+)", RegexOptions.CultureInvariant);

        private sealed class Maker
        {
            public Maker(string[] names, int[] enterpriseNumbers)
            {
                Names = names;
                EnterpriseNumbers = enterpriseNumbers;
            }

            /// <summary>The first name is the one reported for the maker.</summary>
            public string[] Names { get; }

            /// <summary>The first number is the maker's own; the others are tried too.</summary>
            public int[] EnterpriseNumbers { get; }
        }

        private static readonly Maker[] Makers =
        {
            new Maker(new[] { "HP", "Hewlett-Packard", "Hewlett Packard" }, new[] { 11 }),
            new Maker(new[] { "Canon" }, new[] { 1602 }),
            new Maker(new[] { "Samsung", "Samsung Electronics" }, new[] { 236 }),
            new Maker(new[] { "Epson" }, new[] { 1248 }),
            new Maker(new[] { "Xerox" }, new[] { 253, 297 }),
            new Maker(new[] { "Fuji Xerox", "FujiXerox", "Fuji" }, new[] { 297, 253 }),
            new Maker(new[] { "Ricoh", "Gestetner", "Lanier", "Savin" }, new[] { 367 }),
            new Maker(new[] { "Kyocera" }, new[] { 1347 }),
            new Maker(new[] { "Lexmark" }, new[] { 641 }),
            new Maker(new[] { "Dell" }, new[] { 674 }),
            new Maker(new[] { "Brother" }, new[] { 2435 }),
            new Maker(new[] { "Konica Minolta", "KonicaMinolta" }, new[] { 18334 })
        };

        /// <summary>
        /// The enterprise numbers to walk for a maker name, its own first; empty for an unknown
        /// or blank name.
        /// </summary>
        public static List<int> GetEnterpriseNumbers(string? manufacturer)
        {
            var maker = FindMaker(manufacturer);
            return maker == null ? new List<int>() : maker.EnterpriseNumbers.ToList();
        }

        /// <summary>
        /// The maker whose own number this is, e.g. 11 gives "HP"; null for an unknown number.
        /// </summary>
        public static string? GetManufacturerByEnterpriseNumber(int enterpriseNumber)
        {
            var maker = Makers.FirstOrDefault(m => m.EnterpriseNumbers[0] == enterpriseNumber);
            return maker?.Names[0];
        }

        /// <summary>
        /// The enterprise arc of a sysObjectID text, e.g. "1.3.6.1.4.1.1602.4.7" gives 1602; null
        /// when the text holds no OID under 1.3.6.1.4.1.
        /// </summary>
        public static int? ParseEnterpriseNumber(string? sysObjectId)
        {
            if (string.IsNullOrWhiteSpace(sysObjectId) || !sysObjectId.Contains(EnterprisesPrefix, StringComparison.Ordinal))
            {
                return null;
            }

            var match = EnterpriseArcPattern.Match(sysObjectId);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var number))
            {
                return number;
            }
            return null;
        }

        public static bool IsKnownManufacturer(string? manufacturer)
        {
            return FindMaker(manufacturer) != null;
        }

        private static Maker? FindMaker(string? manufacturer)
        {
            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                return null;
            }

            var words = SplitWords(manufacturer);
            var joined = string.Concat(words);
            foreach (var maker in Makers)
            {
                foreach (var name in maker.Names)
                {
                    var nameWords = SplitWords(name);
                    if (string.Concat(nameWords) == joined
                        || (words.Length >= nameWords.Length && nameWords.SequenceEqual(words.Take(nameWords.Length))))
                    {
                        return maker;
                    }
                }
            }
            return null;
        }

        private static string[] SplitWords(string text)
        {
            return Regex.Split(text.ToLowerInvariant(), "[^\\p{L}\\p{Nd}]+")
                .Where(w => w.Length > 0)
                .ToArray();
        }
    }
}
