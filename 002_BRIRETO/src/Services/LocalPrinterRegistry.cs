/*
 * Keeps a JSON file of printer records keyed by InstanceId under the local application data
 * folder. The file is loaded once in the constructor and rewritten whole after every change.
 * GetOrAssignInstanceId matches a reported device by MAC, then by serial plus IP, then by a unique
 * known serial, and creates a new GUID record only when none fit. SyncWithServer stores or
 * refreshes a record under a server-supplied ID, and FindByServerInstanceId reports whether such a
 * record exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BRIRETO.Services
{
    /// <summary>
    /// [DEPRECATED] 로컬 프린터 시리얼 번호 레지스트리 (JSON 기반)
    /// ⚠️ 이 클래스는 LocalStorageService에 통합되었습니다.
    /// LocalStorageService를 사용하세요.
    /// [Rule.md 0-2] SSOT 원칙 - `printers.json`을 유일한 SSOT로 사용
    /// </summary>
    [Obsolete("이 클래스는 LocalStorageService에 통합되었습니다. LocalStorageService를 사용하세요.")]
    public class LocalPrinterRegistry
    {
        private const string RegistryFileName = "printer_registry.json";
        private readonly string _registryPath;
        /// <summary>
        /// In-memory copy of the file; every lookup scans its values, and it stays empty if loading
        /// fails.
        /// </summary>
        private Dictionary<string, PrinterRegistryItem> _registry = new();

        public LocalPrinterRegistry()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appFolder = Path.Combine(appData, "BRIRETO");
            
            if (!Directory.Exists(appFolder))
            {
                Directory.CreateDirectory(appFolder);
            }
            
            _registryPath = Path.Combine(appFolder, RegistryFileName);
            // The file is read only here; after that this dictionary is the source, and each save
            // overwrites the file with it.
            LoadRegistry();
        }

        private void LoadRegistry()
        {
            try
            {
                if (File.Exists(_registryPath))
                {
                    var json = File.ReadAllText(_registryPath);
                    var items = JsonSerializer.Deserialize<List<PrinterRegistryItem>>(json);
                    if (items != null)
                    {
                        // ToDictionary throws on a repeated InstanceId, and the empty catch then
                        // leaves the registry empty, as it does for unreadable JSON.
                        _registry = items.ToDictionary(i => i.InstanceId, i => i);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void SaveRegistry()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                // Records are saved as a JSON array of values rather than as the dictionary, and
                // are rebuilt into it on load.
                var json = JsonSerializer.Serialize(_registry.Values.ToList(), options);
                File.WriteAllText(_registryPath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// MAC 주소 또는 시리얼 번호를 기반으로 기존 InstanceId를 찾거나 신규 생성
        /// </summary>
        public string GetOrAssignInstanceId(string serialNumber, string ipAddress, string macAddress = "")
        {
            // 1. 시리얼 번호 정규화 (공백 제거)
            // 시리얼 번호가 없으면 "UNKNOWN" 처리하여 중복 방지
            serialNumber = serialNumber?.Trim() ?? "UNKNOWN";

            // 2. MAC 주소가 있으면 MAC 주소로 우선 검색
            if (!string.IsNullOrWhiteSpace(macAddress))
            {
                // A null serial has already become UNKNOWN, while an empty one stays empty. MAC
                // comparison is an exact, case-sensitive string match, and the first matching
                // record wins.
                var matchByMac = _registry.Values.FirstOrDefault(i => i.MacAddress == macAddress);
                if (matchByMac != null)
                {
                    UpdateItem(matchByMac, serialNumber, ipAddress, macAddress);
                    return matchByMac.InstanceId;
                }
            }

            // 3. 시리얼 번호로 검색 (+ IP 일치 여부 확인)
            var matchBySerial = _registry.Values.FirstOrDefault(i => i.SerialNumber == serialNumber && i.LastIpAddress == ipAddress);
            // A record with both the same serial and the same last IP is taken as the same device.
            if (matchBySerial != null)
            {
                 UpdateItem(matchBySerial, serialNumber, ipAddress, macAddress);
                 return matchBySerial.InstanceId;
            }

            // 4. 시리얼 번호만 같고 IP가 다른 경우 (IP 변경 등) -> 유니크함을 확인해야 함
            // 시리얼이 같은데 IP가 다른 항목이 1개뿐이라면 이동으로 간주
            var matchesBySerialOnly = _registry.Values.Where(i => i.SerialNumber == serialNumber).ToList();
            // Example: serial A1 is stored twice, at .10 and .11, and is now reported from .12.
            // There are two candidates, so neither is chosen and a new record is made. With a
            // single candidate, that record would be updated to .12. A missing serial (blank or
            // UNKNOWN) names no device, so it never matches by serial alone.
            if (matchesBySerialOnly.Count == 1 && !string.IsNullOrEmpty(serialNumber) && serialNumber != "UNKNOWN")
            {
                UpdateItem(matchesBySerialOnly[0], serialNumber, ipAddress, macAddress);
                return matchesBySerialOnly[0].InstanceId;
            }

            // 5. 신규 등록
            var newItem = new PrinterRegistryItem
            {
                InstanceId = Guid.NewGuid().ToString(),
                SerialNumber = serialNumber,
                MacAddress = macAddress,
                LastIpAddress = ipAddress,
                FirstSeenAt = DateTime.UtcNow,
                LastSeenAt = DateTime.UtcNow
            };
            
            // This is the only path that creates a GUID; it saves directly because UpdateItem is
            // not called.
            _registry[newItem.InstanceId] = newItem;
            SaveRegistry();
            return newItem.InstanceId;
        }

        private void UpdateItem(PrinterRegistryItem item, string serial, string ip, string mac)
        {
            // Last-seen time and IP are always overwritten. MAC and serial are filled in only when
            // the stored value is blank (or, for the serial, UNKNOWN), and an incoming UNKNOWN
            // never replaces anything.
            item.LastSeenAt = DateTime.UtcNow;
            item.LastIpAddress = ip;
            
            // 빈 값이었던 경우 업데이트
            if (string.IsNullOrWhiteSpace(item.MacAddress) && !string.IsNullOrWhiteSpace(mac))
            {
                item.MacAddress = mac;
            }
            if (string.IsNullOrWhiteSpace(item.SerialNumber) || item.SerialNumber == "UNKNOWN")
            {
                // 새 시리얼이 UNKNOWN이면 덮어쓰지 않음
                if (serial != "UNKNOWN")
                {
                    item.SerialNumber = serial;
                }
            }
            // Every update rewrites the whole file.
            SaveRegistry();
        }

        /// <summary>
        /// 서버에서 ID가 부여된 경우 동기화 (매핑 테이블 생성용)
        /// </summary>
        public void SyncWithServer(string serverInstanceId, string serialNumber, string ipAddress, string macAddress = "")
        {
            if (string.IsNullOrWhiteSpace(serverInstanceId)) return;

            serialNumber = serialNumber?.Trim() ?? "UNKNOWN";

            // No MAC or serial lookup happens here: the server ID alone decides between updating
            // that record and adding a new one under that ID as its key.
            if (_registry.TryGetValue(serverInstanceId, out var item))
            {
                UpdateItem(item, serialNumber, ipAddress, macAddress);
            }
            else
            {
                var newItem = new PrinterRegistryItem
                {
                    InstanceId = serverInstanceId,
                    SerialNumber = serialNumber,
                    MacAddress = macAddress,
                    LastIpAddress = ipAddress,
                    FirstSeenAt = DateTime.UtcNow,
                    LastSeenAt = DateTime.UtcNow
                };
                _registry[serverInstanceId] = newItem;
                // Saved only in this branch because UpdateItem saves on its own.
                SaveRegistry();
            }
        }

        /// <summary>
        /// 서버 InstanceId로 로컬 레코드 조회
        /// </summary>
        public string? FindByServerInstanceId(string serverInstanceId)
        {
            if (string.IsNullOrWhiteSpace(serverInstanceId)) return null;
            
            // Registry에 이미 매핑이 존재하는지 확인
            if (_registry.ContainsKey(serverInstanceId))
            {
                // Returns the input ID itself when a record exists under it, and null otherwise;
                // blank input also gives null.
                return serverInstanceId;
            }
            
            return null;
        }

        public class PrinterRegistryItem
        {
            public string InstanceId { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
            public string MacAddress { get; set; } = string.Empty;
            public string LastIpAddress { get; set; } = string.Empty;
            public DateTime FirstSeenAt { get; set; }
            public DateTime LastSeenAt { get; set; }
        }
    }
}
