/*
 * Adapts the core IStorageService to the app's own Printer model. Every printer call converts
 * between the two Printer classes field by field and passes the work to a StorageService created
 * in the constructor. Settings, storage path, clearing and migration calls pass straight through
 * unchanged. GetInstanceId and SyncWithServer give the core service a converted copy, then copy
 * the identity fields it may have set back onto the caller's printer, because the core service
 * never sees that object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OjX.Core.Models;
using OjX.Core.Services;

namespace BRIRETO.Services
{
    /// <summary>
    /// BRIRETO Agent 로컬 저장소 서비스 (Thin Adapter)
    /// OjX.Core의 IStorageService를 래핑하여 Printer 모델을 BRIRETO.Models.Printer로 변환
    /// </summary>
    public class LocalStorageService : ILocalStorageService
    {
        /// <summary>
        /// Created in the constructor rather than injected, so each LocalStorageService owns its
        /// own StorageService instance.
        /// </summary>
        private readonly OjX.Core.Services.IStorageService _coreService;

        public LocalStorageService()
        {
            // OjX.Core의 StorageService 인스턴스 생성
            _coreService = new OjX.Core.Services.StorageService();
        }

        /// <summary>
        /// BRIRETO.Models.Printer를 OjX.Core.Models.Printer로 변환
        /// </summary>
        private OjX.Core.Models.Printer ConvertToCoreModel(BRIRETO.Models.Printer printer)
        {
            // Both converters list the same 25 properties; a property not named here never reaches
            // the core model, so a new property must be mapped in both methods to survive a save
            // and load.
            return new OjX.Core.Models.Printer
            {
                Id = printer.Id,
                ServerId = printer.ServerId,
                SiteId = printer.SiteId,
                DepartmentId = printer.DepartmentId,
                Name = printer.Name,
                IpAddress = printer.IpAddress,
                Manufacturer = printer.Manufacturer,
                Model = printer.Model,
                SerialNumber = printer.SerialNumber,
                Location = printer.Location,
                ComputerName = printer.ComputerName,
                Community = printer.Community,
                InstanceId = printer.InstanceId,
                IsServerIdentityVerified = printer.IsServerIdentityVerified,
                FirstSeenAt = printer.FirstSeenAt,
                LastSeenAt = printer.LastSeenAt,
                LastOidUpdateAt = printer.LastOidUpdateAt,
                LastCollectedAt = printer.LastCollectedAt,
                Status = printer.Status,
                RegisteredAt = printer.RegisteredAt,
                OidMappings = printer.OidMappings,
                TonerCalculation = printer.TonerCalculation,
                CounterFormula = printer.CounterFormula,
                CounterData = printer.CounterData,
                ContractInfo = printer.ContractInfo
            };
        }

        /// <summary>
        /// OjX.Core.Models.Printer를 BRIRETO.Models.Printer로 변환
        /// </summary>
        private BRIRETO.Models.Printer ConvertFromCoreModel(OjX.Core.Models.Printer corePrinter)
        {
            // Creates a new app-side Printer on every call; only the properties named here are
            // filled, so any others keep their defaults.
            return new BRIRETO.Models.Printer
            {
                Id = corePrinter.Id,
                ServerId = corePrinter.ServerId,
                SiteId = corePrinter.SiteId,
                DepartmentId = corePrinter.DepartmentId,
                Name = corePrinter.Name,
                IpAddress = corePrinter.IpAddress,
                Manufacturer = corePrinter.Manufacturer,
                Model = corePrinter.Model,
                SerialNumber = corePrinter.SerialNumber,
                Location = corePrinter.Location,
                ComputerName = corePrinter.ComputerName,
                Community = corePrinter.Community,
                InstanceId = corePrinter.InstanceId,
                IsServerIdentityVerified = corePrinter.IsServerIdentityVerified,
                FirstSeenAt = corePrinter.FirstSeenAt,
                LastSeenAt = corePrinter.LastSeenAt,
                LastOidUpdateAt = corePrinter.LastOidUpdateAt,
                Status = corePrinter.Status,
                RegisteredAt = corePrinter.RegisteredAt,
                OidMappings = corePrinter.OidMappings,
                TonerCalculation = corePrinter.TonerCalculation,
                CounterFormula = corePrinter.CounterFormula,
                CounterData = corePrinter.CounterData,
                ContractInfo = corePrinter.ContractInfo,
                LastCollectedAt = corePrinter.LastCollectedAt
                // UI 전용 속성은 제외 (Location은 Core Model에서 읽혀짐)
            };
        }

        /// <summary>
        /// 프린터 목록 저장
        /// </summary>
        public async Task SavePrintersAsync(IEnumerable<BRIRETO.Models.Printer> printers)
        {
            // Select is lazy, so the conversion runs while the core service enumerates the
            // sequence, once per enumeration.
            var corePrinters = printers.Select(ConvertToCoreModel);
            await _coreService.SavePrintersAsync(corePrinters);
        }

        /// <summary>
        /// 프린터 목록 로드
        /// </summary>
        public async Task<List<BRIRETO.Models.Printer>> LoadPrintersAsync()
        {
            var corePrinters = await _coreService.LoadPrintersAsync();
            // ToList materializes the converted printers so callers get a concrete list.
            return corePrinters.Select(ConvertFromCoreModel).ToList();
        }

        /// <summary>
        /// 앱 설정 저장
        /// </summary>
        public async Task SaveSettingsAsync(OjX.Core.Models.AppSettings settings)
        {
            await _coreService.SaveSettingsAsync(settings);
        }

        /// <summary>
        /// 앱 설정 로드
        /// </summary>
        public async Task<OjX.Core.Models.AppSettings> LoadSettingsAsync()
        {
            return await _coreService.LoadSettingsAsync();
        }

        /// <summary>
        /// 저장 경로 가져오기
        /// </summary>
        public string GetStoragePath()
        {
            return _coreService.GetStoragePath();
        }

        /// <summary>
        /// 데이터 초기화
        /// </summary>
        public void ClearStorage()
        {
            // Clearing is delegated as is; what gets removed is decided by the core service.
            _coreService.ClearStorage();
        }

        /// <summary>
        /// InstanceId 조회 또는 신규 생성
        /// </summary>
        public string GetInstanceId(BRIRETO.Models.Printer printer)
        {
            var corePrinter = ConvertToCoreModel(printer);
            // The core service receives a converted copy, so anything it sets lands on
            // corePrinter, not on the caller's printer.
            var instanceId = _coreService.GetInstanceId(corePrinter);
            
            // Core Model에서 업데이트된 값을 UI Model로 복사
            printer.InstanceId = corePrinter.InstanceId;
            // Only these four identity fields are brought back; any other change the core service
            // made to the copy is discarded.
            printer.IsServerIdentityVerified = corePrinter.IsServerIdentityVerified;
            printer.FirstSeenAt = corePrinter.FirstSeenAt;
            printer.LastSeenAt = corePrinter.LastSeenAt;
            
            // The returned ID is the core call's return value, separate from the copied InstanceId
            // field.
            return instanceId;
        }

        /// <summary>
        /// 서버 InstanceId와 동기화
        /// </summary>
        public void SyncWithServer(BRIRETO.Models.Printer printer, string serverInstanceId)
        {
            var corePrinter = ConvertToCoreModel(printer);
            // Uses the same copy-back pattern as GetInstanceId, here for an ID issued by the
            // server.
            _coreService.SyncWithServer(corePrinter, serverInstanceId);
            
            // Core Model에서 업데이트된 값을 UI Model로 복사
            printer.InstanceId = corePrinter.InstanceId;
            printer.IsServerIdentityVerified = corePrinter.IsServerIdentityVerified;
            printer.FirstSeenAt = corePrinter.FirstSeenAt;
            printer.LastSeenAt = corePrinter.LastSeenAt;
        }

        /// <summary>
        /// 레거시 데이터 마이그레이션
        /// </summary>
        public async Task MigrateFromRegistryAsync()
        {
            // Delegates entirely to the core service, which decides what legacy data it reads.
            await _coreService.MigrateFromRegistryAsync();
        }
    }
}
