/*
 * Tells whether a serial number read from a printer can identify it on the server. Blank values,
 * placeholders such as "UNKNOWN" or "NONE", values shorter than four characters, values made of
 * one repeated character (e.g. "00000000") and values without any letter or digit are not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OjX.Core.Services
{
    public static class PrinterSerialNumberHelper
    {
        private const int MinimumLength = 4;

        private static readonly HashSet<string> Placeholders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "UNKNOWN", "NONE", "NULL", "DEFAULT", "SERIAL", "SERIALNUMBER", "SERIAL NUMBER",
            "NOSUCHOBJECT", "NOSUCHINSTANCE", "ENDOFMIBVIEW"
        };

        public static bool IsReliableSerialNumber(string? serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return false;
            }

            var serial = serialNumber.Trim();
            return serial.Length >= MinimumLength
                && !Placeholders.Contains(serial)
                && serial.Any(char.IsLetterOrDigit)
                && !serial.Any(char.IsControl)
                && serial.Distinct().Count() > 1;
        }
    }
}
