/*
 * Keeps printers.json and settings.json in one machine-wide folder that the desktop app and the
 * service share: CommonApplicationData/BRIRETO, or the folder named by the environment variable
 * BRIRETO_DATA_DIR when it is set (read once, at construction). Files are read and rewritten whole
 * on every call, under one lock for the whole process; the folder is created on the first save.
 * printers.json is the single store of printer identity (it replaces the old
 * printer_registry.json of LocalPrinterRegistry), so GetInstanceId and SyncWithServer apply that
 * registry's matching rules to the stored printer records: same serial and IP, then a known serial
 * held by exactly one record, else a new GUID. Serials are compared trimmed, a missing one as
 * "UNKNOWN"; there is no MAC step because a printer record has no MAC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using OjX.Core.Models;

namespace OjX.Core.Services
{
    public class StorageService : IStorageService
    {
        private const string PrintersFileName = "printers.json";
        private const string SettingsFileName = "settings.json";

        /// <summary>
        /// One lock for every instance: the app creates several StorageService objects over the
        /// same files.
        /// </summary>
        private static readonly object FileLock = new object();

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private readonly string _storagePath;

        public StorageService()
        {
            var dataDir = Environment.GetEnvironmentVariable("BRIRETO_DATA_DIR");
            _storagePath = string.IsNullOrWhiteSpace(dataDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIRETO")
                : dataDir;
        }

        private string PrintersPath => Path.Combine(_storagePath, PrintersFileName);
        private string SettingsPath => Path.Combine(_storagePath, SettingsFileName);

        public Task SavePrintersAsync(IEnumerable<Printer> printers)
        {
            lock (FileLock)
            {
                WritePrinters(printers.ToList());
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// No file gives an empty list.
        /// </summary>
        public Task<List<Printer>> LoadPrintersAsync()
        {
            lock (FileLock)
            {
                return Task.FromResult(ReadPrinters());
            }
        }

        public Task SaveSettingsAsync(AppSettings settings)
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(_storagePath);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// No file (or a JSON null) gives new AppSettings, so the interval defaults to 30 minutes.
        /// </summary>
        public Task<AppSettings> LoadSettingsAsync()
        {
            lock (FileLock)
            {
                if (!File.Exists(SettingsPath))
                {
                    return Task.FromResult(new AppSettings());
                }

                var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions);
                return Task.FromResult(settings ?? new AppSettings());
            }
        }

        /// <summary>
        /// 저장 폴더 경로 (printers.json, settings.json이 있는 폴더)
        /// </summary>
        public string GetStoragePath()
        {
            return _storagePath;
        }

        /// <summary>
        /// printers.json과 settings.json 삭제
        /// </summary>
        public void ClearStorage()
        {
            lock (FileLock)
            {
                File.Delete(PrintersPath);
                File.Delete(SettingsPath);
            }
        }

        /// <summary>
        /// Finds the stored record (with an InstanceId) that is the same device, by the rules of
        /// the old registry, and gives the printer that record's InstanceId, verification flag and
        /// FirstSeenAt; without one the printer gets a new GUID, unverified. LastSeenAt is now
        /// (UTC). The file is not written: the caller saves the printer with its list.
        /// </summary>
        public string GetInstanceId(Printer printer)
        {
            var now = DateTime.UtcNow;
            Printer? match;
            lock (FileLock)
            {
                var stored = ReadPrinters().Where(p => !string.IsNullOrWhiteSpace(p.InstanceId));
                match = FindMatch(stored, p => p.SerialNumber, p => p.IpAddress, printer.SerialNumber, printer.IpAddress);
            }

            if (match != null)
            {
                printer.InstanceId = match.InstanceId;
                printer.IsServerIdentityVerified = match.IsServerIdentityVerified;
                printer.FirstSeenAt = match.FirstSeenAt ?? now;
            }
            else
            {
                // 신규 등록
                printer.InstanceId = Guid.NewGuid().ToString();
                printer.IsServerIdentityVerified = false;
                printer.FirstSeenAt = now;
            }
            printer.LastSeenAt = now;

            return printer.InstanceId!;
        }

        /// <summary>
        /// Gives the printer the server's InstanceId, verified. The stored record holding that id,
        /// or else the one with the same serial and IP, takes it too and is saved: its IP becomes
        /// the printer's, and a blank or UNKNOWN serial is filled in, as the registry's update did.
        /// A blank server id changes nothing.
        /// </summary>
        public void SyncWithServer(Printer printer, string serverInstanceId)
        {
            if (string.IsNullOrWhiteSpace(serverInstanceId)) return;

            var now = DateTime.UtcNow;
            var serial = NormalizeSerial(printer.SerialNumber);
            lock (FileLock)
            {
                var printers = ReadPrinters();
                var record = printers.FirstOrDefault(p => p.InstanceId == serverInstanceId)
                    ?? printers.FirstOrDefault(p => NormalizeSerial(p.SerialNumber) == serial && p.IpAddress == printer.IpAddress);

                if (record != null)
                {
                    record.InstanceId = serverInstanceId;
                    record.IsServerIdentityVerified = true;
                    record.FirstSeenAt ??= now;
                    record.LastSeenAt = now;
                    if (!string.IsNullOrWhiteSpace(printer.IpAddress))
                    {
                        record.IpAddress = printer.IpAddress;
                    }
                    if ((string.IsNullOrWhiteSpace(record.SerialNumber) || record.SerialNumber == "UNKNOWN") && serial != "UNKNOWN")
                    {
                        record.SerialNumber = serial;
                    }
                    WritePrinters(printers);
                }

                printer.FirstSeenAt = record?.FirstSeenAt ?? printer.FirstSeenAt ?? now;
            }

            printer.InstanceId = serverInstanceId;
            printer.IsServerIdentityVerified = true;
            printer.LastSeenAt = now;
        }

        /// <summary>
        /// Imports the InstanceIds of the old registry (LocalApplicationData/BRIRETO/
        /// printer_registry.json) into stored printers that have none, matched by the same rules;
        /// an id already held by another stored printer is not given twice. The old file is left
        /// as it is, so running this again changes nothing.
        /// </summary>
        public Task MigrateFromRegistryAsync()
        {
            var registryPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIRETO", "printer_registry.json");
            if (!File.Exists(registryPath)) return Task.CompletedTask;

            var items = JsonSerializer.Deserialize<List<RegistryItem>>(File.ReadAllText(registryPath), JsonOptions) ?? new List<RegistryItem>();

            lock (FileLock)
            {
                var printers = ReadPrinters();
                bool changed = false;
                foreach (var printer in printers.Where(p => string.IsNullOrWhiteSpace(p.InstanceId)))
                {
                    var item = FindMatch(items, i => i.SerialNumber, i => i.LastIpAddress, printer.SerialNumber, printer.IpAddress);
                    if (item == null || printers.Any(p => p.InstanceId == item.InstanceId)) continue;

                    printer.InstanceId = item.InstanceId;
                    printer.FirstSeenAt ??= item.FirstSeenAt;
                    printer.LastSeenAt ??= item.LastSeenAt;
                    changed = true;
                }

                if (changed)
                {
                    WritePrinters(printers);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The registry's rules: same serial and same IP first; otherwise the one record holding
        /// the serial (a printer that changed address); two or more such records, or a blank or
        /// UNKNOWN serial, match nothing.
        /// </summary>
        private static T? FindMatch<T>(IEnumerable<T> records, Func<T, string?> serialOf, Func<T, string?> ipOf, string? serialNumber, string? ipAddress)
            where T : class
        {
            var serial = NormalizeSerial(serialNumber);
            var sameSerial = records.Where(r => NormalizeSerial(serialOf(r)) == serial).ToList();

            var bySerialAndIp = sameSerial.FirstOrDefault(r => ipOf(r) == ipAddress);
            if (bySerialAndIp != null) return bySerialAndIp;

            return sameSerial.Count == 1 && !string.IsNullOrEmpty(serial) && serial != "UNKNOWN" ? sameSerial[0] : null;
        }

        /// <summary>
        /// 시리얼 번호 정규화 (공백 제거, 없으면 "UNKNOWN")
        /// </summary>
        private static string NormalizeSerial(string? serialNumber)
        {
            return serialNumber?.Trim() ?? "UNKNOWN";
        }

        private List<Printer> ReadPrinters()
        {
            if (!File.Exists(PrintersPath))
            {
                return new List<Printer>();
            }

            return JsonSerializer.Deserialize<List<Printer>>(File.ReadAllText(PrintersPath), JsonOptions) ?? new List<Printer>();
        }

        private void WritePrinters(List<Printer> printers)
        {
            Directory.CreateDirectory(_storagePath);
            File.WriteAllText(PrintersPath, JsonSerializer.Serialize(printers, JsonOptions));
        }

        /// <summary>
        /// One record of the old printer_registry.json (the fields the migration reads).
        /// </summary>
        private class RegistryItem
        {
            public string InstanceId { get; set; } = string.Empty;
            public string SerialNumber { get; set; } = string.Empty;
            public string LastIpAddress { get; set; } = string.Empty;
            public DateTime FirstSeenAt { get; set; }
            public DateTime LastSeenAt { get; set; }
        }
    }
}
