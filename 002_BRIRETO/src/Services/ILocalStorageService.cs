/*
 * Local storage of the app's printers and settings, as LocalStorageService offers it over the
 * core StorageService. GetInstanceId and SyncWithServer write the identity fields they settle
 * back onto the printer passed in.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRIRETO.Services
{
    /// <summary>
    /// 로컬 저장소 서비스 인터페이스
    /// </summary>
    public interface ILocalStorageService
    {
        Task SavePrintersAsync(IEnumerable<BRIRETO.Models.Printer> printers);
        Task<List<BRIRETO.Models.Printer>> LoadPrintersAsync();
        Task SaveSettingsAsync(OjX.Core.Models.AppSettings settings);
        Task<OjX.Core.Models.AppSettings> LoadSettingsAsync();
        string GetStoragePath();
        void ClearStorage();
        string GetInstanceId(BRIRETO.Models.Printer printer);
        void SyncWithServer(BRIRETO.Models.Printer printer, string serverInstanceId);
        Task MigrateFromRegistryAsync();
    }
}
