/*
 * Local storage shared by the desktop app and the service: the printer list (printers.json, the
 * single store of printer records and their identity) and the app settings (settings.json), both
 * in one machine-wide folder. GetInstanceId and SyncWithServer settle a printer's InstanceId
 * against the stored records and write the identity fields onto the printer passed in.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OjX.Core.Models;

namespace OjX.Core.Services
{
    public interface IStorageService
    {
        Task SavePrintersAsync(IEnumerable<Printer> printers);
        Task<List<Printer>> LoadPrintersAsync();
        Task SaveSettingsAsync(AppSettings settings);
        /// <summary>Never null: without a settings file the defaults come back.</summary>
        Task<AppSettings> LoadSettingsAsync();
        string GetStoragePath();
        void ClearStorage();
        string GetInstanceId(Printer printer);
        void SyncWithServer(Printer printer, string serverInstanceId);
        Task MigrateFromRegistryAsync();
    }
}
