/*
 * Allows a printer-data submission only for a manufacturer that PrinterOidConstants recognises.
 * Builds the message shown when one is blocked, appending the trimmed manufacturer name when one
 * was given.
 */
using OjX.Core.Services;

namespace BRIRETO.Services
{
    public static class OidSubmissionManufacturerPolicy
    {
        public const string UnsupportedManufacturerMessage =
            "등록된 제조사 목록에 없는 제조사는 전송할 수 없습니다.";

        public static bool CanSubmit(string? manufacturer)
        {
            return PrinterOidConstants.IsKnownManufacturer(manufacturer);
        }

        public static string BuildBlockedMessage(string? manufacturer)
        {
            var trimmedManufacturer = manufacturer?.Trim();
            return string.IsNullOrWhiteSpace(trimmedManufacturer)
                ? UnsupportedManufacturerMessage
                : $"{UnsupportedManufacturerMessage} ({trimmedManufacturer})";
        }
    }
}
