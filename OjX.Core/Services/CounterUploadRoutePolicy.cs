/*
 * Chooses the server endpoint a counter upload goes to. Rows whose ClientSchemaVersion is "v2"
 * (a server-verified identity) go to the v2 batch endpoint, every other row to the v1-compatible
 * legacy batch endpoint. A single reading travels through the same batch path, wrapped in a
 * one-element list, so the path depends on the schema alone. The paths are relative and have no
 * leading slash; callers put "/" between their base URL and the path.
 */
namespace OjX.Core.Services
{
    public static class CounterUploadRoutePolicy
    {
        private const string V2BatchPath = "api/v2/printers/data/batch";
        private const string LegacyBatchPath = "api/printers/data/legacy-batch";

        /// <param name="isV2Schema">Whether the row's ClientSchemaVersion equals "v2", ignoring case.</param>
        /// <param name="isSingleReading">Whether one reading is sent on its own; it takes the same batch path.</param>
        public static string GetBatchPath(bool isV2Schema, bool isSingleReading)
        {
            return isV2Schema ? V2BatchPath : LegacyBatchPath;
        }
    }
}
