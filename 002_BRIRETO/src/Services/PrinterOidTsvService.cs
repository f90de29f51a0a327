/*
 * Writes a set of SNMP readings, keyed by OID mapping info, as tab-separated text with '#' header
 * lines and a column header, then GZip-compresses its UTF-8 bytes. The reverse path reads such
 * text line by line into a submit request. ParseTsvToSubmitRequest takes both the text and the
 * compressed bytes and stores the bytes as Base64. Fields that may hold tabs, newlines or
 * backslashes pass through EscapeField on write and UnescapeField on read, so each reading stays
 * on one line. Parsing keeps rows whose OID is dotted digits as mappings and the rest as unmatched
 * items, and the mappings drive the serial number and the colour guess.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using OjX.Core.Models;

namespace BRIRETO.Services
{
    public class PrinterOidTsvService
    {
        /// <summary>
        /// Builds four '#' lines holding the names, serial, address and local collection time, then
        /// a blank line, a header, and one row per reading numbered from 1 in dictionary order.
        /// Function name, raw value, manufacturer and model are escaped; OID, version, data type
        /// and category are written as they are, with a null data type or category written empty.
        /// </summary>
        public static string ConvertSnmpResultsToTsv(
            string manufacturer,
            string model,
            string serialNumber,
            string ipAddress,
            Dictionary<OidMappingInfo, string> snmpResults)
        {
            var tsv = new StringBuilder();
            tsv.AppendLine("# " + manufacturer + " " + model);
            tsv.AppendLine("# Serial: " + serialNumber);
            tsv.AppendLine("# IP: " + ipAddress);
            tsv.AppendLine($"# Collected: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            tsv.AppendLine();
            tsv.AppendLine("LineNumber\tOid\tFunctionName\tRawValue\tSnmpVersion\tDataType\tCategory\tManufacturer\tModel");

            int lineNumber = 1;
            foreach (var kvp in snmpResults)
            {
                var oidInfo = kvp.Key;
                var rawValue = kvp.Value;

                tsv.AppendLine(
                    $"{lineNumber++}\t" +
                    $"{oidInfo.Oid}\t" +
                    $"{EscapeField(oidInfo.FunctionName)}\t" +
                    $"{EscapeField(rawValue)}\t" +
                    $"{oidInfo.SnmpVersion}\t" +
                    $"{oidInfo.DataType ?? ""}\t" +
                    $"{oidInfo.Category ?? ""}\t" +
                    $"{EscapeField(manufacturer)}\t" +
                    $"{EscapeField(model)}");
            }

            // ★ 시리얼 번호 강제 추가 (MIB에 없는 경우 수동 삽입) ★
            bool serialExists = snmpResults.Keys.Any(k => string.Equals(k.Oid, "1.3.6.1.2.1.43.5.1.1.17.1", StringComparison.OrdinalIgnoreCase));
            // When no reading has the serial OID (compared ignoring case) and a serial was given,
            // one extra row carries it with version 2c and category Toner, so the parser still
            // finds it; e.g. three readings without it give rows 1 to 3 plus row 4 for the serial.
            if (!serialExists && !string.IsNullOrWhiteSpace(serialNumber))
            {
                tsv.AppendLine(
                    $"{lineNumber++}\t" +
                    $"1.3.6.1.2.1.43.5.1.1.17.1\t" +
                    $"SerialNumber\t" +
                    $"{EscapeField(serialNumber)}\t" +
                    $"2c\t" +
                    $"\t" +
                    $"Toner\t" +
                    $"{EscapeField(manufacturer)}\t" +
                    $"{EscapeField(model)}");
            }

            return tsv.ToString();
        }

        /// <summary>
        /// Returns the report text alongside its GZip bytes, so the caller keeps the readable copy
        /// and the compressed copy together.
        /// </summary>
        public static (string tsvContent, byte[] compressedData) CreateTsvAndCompress(
            string manufacturer,
            string model,
            string serialNumber,
            string ipAddress,
            Dictionary<OidMappingInfo, string> snmpResults)
        {
            string tsvContent = ConvertSnmpResultsToTsv(manufacturer, model, serialNumber, ipAddress, snmpResults);

            byte[] tsvBytes = Encoding.UTF8.GetBytes(tsvContent);

            byte[] compressed;
            using (var outputStream = new MemoryStream())
            {
                // Disposing this stream writes the final compressed block and footer; leaveOpen
                // true keeps outputStream open for the ToArray below.
                using (var gzipStream = new GZipStream(outputStream, CompressionMode.Compress, true))
                {
                    gzipStream.Write(tsvBytes, 0, tsvBytes.Length);
                }
                // Read only after the GZip stream is closed, since bytes still buffered inside it
                // would otherwise be missing.
                compressed = outputStream.ToArray();
            }

            return (tsvContent, compressed);
        }

        /// <summary>
        /// The manufacturer, model and serial arguments are fallbacks, used only when the rows give
        /// none. The last non-blank manufacturer and model columns seen win, as does the last
        /// serial-like value. compressedRawData must not be null, because Convert.ToBase64String
        /// throws on null.
        /// </summary>
        public static PrinterDataSubmitRequestDto ParseTsvToSubmitRequest(
            string tsvContent,
            string manufacturer,
            string model,
            string serialNumber,
            string ipAddress,
            byte[] compressedRawData)
        {
            var mappings = new List<MappingItemSubmitDto>();
            var unmatched = new List<UnmatchedItemSubmitDto>();

            string extractedSerial = null;
            string parsedManufacturer = null;
            string parsedModel = null;

            using (var reader = new StringReader(tsvContent))
            {
                string line;
                int lineNumber = 0;

                while ((line = reader.ReadLine()) != null)
                {
                    lineNumber++;

                    // Skips blank lines, '#' header lines and the column header row.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith("LineNumber\tOid"))
                    {
                        continue;
                    }

                    var columns = line.Split('\t');
                    // Rows with fewer than four columns have no raw value and are dropped without
                    // a trace.
                    if (columns.Length < 4)
                    {
                        continue;
                    }

                    try
                    {
                        string oid = columns[1].Trim();
                        string functionName = UnescapeField(columns[2].Trim());
                        string rawValue = UnescapeField(columns[3].Trim());
                        // Version defaults to SNMPv2c only when the column is absent; a present
                        // but empty column stays empty.
                        string version = columns.Length > 4 ? columns[4].Trim() : "SNMPv2c";

                        if (columns.Length > 7 && !string.IsNullOrWhiteSpace(columns[7]))
                            parsedManufacturer = UnescapeField(columns[7].Trim());

                        if (columns.Length > 8 && !string.IsNullOrWhiteSpace(columns[8]))
                            parsedModel = UnescapeField(columns[8].Trim());

                        // OID 기반 시리얼 번호 자동 식별
                        if (IsValidOid(oid))
                        {
                            // A row counts as a serial when its function name contains 'serial' in
                            // any case.
                            if (string.Equals(functionName, "SerialNumber", StringComparison.OrdinalIgnoreCase) ||
                                functionName.IndexOf("serial", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                if (!string.IsNullOrWhiteSpace(rawValue) && rawValue != "-")
                                {
                                    extractedSerial = rawValue;
                                }
                            }
                        }

                        // This check also accepts the serial OID itself, whatever the name; blank
                        // or '-' values never replace a serial already found.
                        if (IsValidOid(oid))
                        {
                            // ★ 시리얼 번호 항목 보강 ★
                            bool isSerial = string.Equals(functionName, "SerialNumber", StringComparison.OrdinalIgnoreCase) ||
                                          functionName.IndexOf("serial", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                          oid == "1.3.6.1.2.1.43.5.1.1.17.1";
                            
                            if (isSerial && !string.IsNullOrWhiteSpace(rawValue) && rawValue != "-")
                            {
                                extractedSerial = rawValue;
                            }

                            // SerialNumber is set only on serial rows, using the latest serial
                            // seen so far, or the caller's serial if none has been found yet.
                            mappings.Add(new MappingItemSubmitDto
                            {
                                FunctionName = functionName,
                                Oid = oid,
                                SnmpVersion = version,
                                RawValue = rawValue,
                                SerialNumber = isSerial ? (extractedSerial ?? serialNumber) : null
                            });
                        }
                        else
                        {
                            // Rows whose OID is not dotted digits become unmatched items, with the
                            // raw value as user input and the OID named in the reason.
                            unmatched.Add(new UnmatchedItemSubmitDto
                            {
                                FunctionName = functionName,
                                DisplayName = functionName,
                                UserInputValue = rawValue,
                                FailReason = $"유효하지 않은 OID 형식: {oid}"
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // 개별 행 파싱 실패는 건너뜀
                    }
                }
            }

            // Row values win over arguments; e.g. if column 7 is empty in every row, the
            // manufacturer argument is kept.
            string finalManufacturer = !string.IsNullOrWhiteSpace(parsedManufacturer) ? parsedManufacturer : manufacturer;
            string finalModel = !string.IsNullOrWhiteSpace(parsedModel) ? parsedModel : model;

            string compressedRawDataBase64 = Convert.ToBase64String(compressedRawData);

            string finalSerial = !string.IsNullOrWhiteSpace(extractedSerial) ? extractedSerial : serialNumber;

            // Name joins manufacturer and model with a space and trims, so a missing model leaves
            // just the manufacturer.
            return new PrinterDataSubmitRequestDto
            {
                PrinterInfo = new PrinterInfoSubmitDto
                {
                    Manufacturer = finalManufacturer ?? string.Empty,
                    Model = finalModel ?? string.Empty,
                    SerialNumber = finalSerial,
                    IpAddress = ipAddress,
                    Name = $"{finalManufacturer} {finalModel}".Trim(),
                    TonerCalculationMethod = DetermineDefaultTonerCalculationMethod(mappings),
                    IsColorPrinter = DetermineIsColorPrinter(mappings)
                },
                Mappings = mappings.ToArray(),
                UnmatchedItems = unmatched.ToArray(),
                CompressedRawData = compressedRawDataBase64
            };
        }

        /// <summary>
        /// Gives 0 for every input; the mappings are not read.
        /// </summary>
        private static int? DetermineDefaultTonerCalculationMethod(
            List<MappingItemSubmitDto> mappings)
        {
            return 0;
        }

        /// <summary>
        /// Guesses from lower-cased function names: null for no mappings; true when cyan, magenta,
        /// yellow and a black-type name all appear, or when at least four names mention toner,
        /// cartridge, supply or marker; false when only black-type names appear; null otherwise. A
        /// black-type name is any containing 'black', 'k' or 'mono'. E.g. 'toner black', 'toner
        /// cyan', 'toner magenta' and 'toner yellow' give true at the first test.
        /// </summary>
        private static bool? DetermineIsColorPrinter(
            List<MappingItemSubmitDto> mappings)
        {
            if (mappings == null || mappings.Count == 0)
                return null;

            var functionNames = mappings
                .Select(m => (m.FunctionName ?? "").ToLowerInvariant())
                .ToList();

            bool hasCyan = functionNames.Any(n => n.Contains("cyan"));
            bool hasMagenta = functionNames.Any(n => n.Contains("magenta"));
            bool hasYellow = functionNames.Any(n => n.Contains("yellow"));
            bool hasBlack = functionNames.Any(n => n.Contains("black") || n.Contains("k") || n.Contains("mono"));

            if (hasCyan && hasMagenta && hasYellow && hasBlack)
                return true;

            string[] tonerKeywords = { "toner", "cartridge", "supply", "marker" };
            int tonerCount = functionNames.Count(n => tonerKeywords.Any(k => n.Contains(k)));

            if (tonerCount >= 4)
                return true;

            if (hasBlack && !hasCyan && !hasMagenta && !hasYellow)
                return false;

            return null;
        }

        /// <summary>
        /// Accepts one or more digit groups joined by single dots, up to 250 characters; e.g.
        /// '1.3.6' passes, while '.1.3' and '1..3' fail.
        /// </summary>
        private static bool IsValidOid(string oid)
        {
            if (string.IsNullOrWhiteSpace(oid) || oid.Length > 250)
                return false;

            return Regex.IsMatch(oid, @"^[0-9]+(\.[0-9]+)*$");
        }

        /// <summary>
        /// Backslash is doubled first, so the backslashes added by later replacements stay single.
        /// A CR LF pair becomes the same two-character n escape as a lone LF, so it reads back as
        /// LF only.
        /// </summary>
        private static string EscapeField(string field)
        {
            if (string.IsNullOrEmpty(field))
                return string.Empty;

            return field
                .Replace("\\", "\\\\")
                .Replace("\t", "\\t")
                .Replace("\r\n", "\\n")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r");
        }

        /// <summary>
        /// Reads the escapes left to right in one pass, so a doubled backslash followed by n, r or
        /// t gives a backslash and the letter, the reverse of EscapeField.
        /// </summary>
        private static string UnescapeField(string field)
        {
            if (string.IsNullOrEmpty(field))
                return string.Empty;

            return Regex.Replace(field, @"\\(.)", m => m.Groups[1].Value switch
            {
                "n" => "\n",
                "r" => "\r",
                "t" => "\t",
                var other => other
            });
        }
    }
}
