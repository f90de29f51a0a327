/*
 * Keeps the catalogue of monitored OID functions available from three tiers: an in-memory list, a
 * JSON file under the user's roaming application data folder, and a hard-coded default list.
 * GetOidFunctionsAsync serves the memory copy while it is younger than 24 hours. Otherwise it asks
 * the server, and a non-empty answer updates memory and rewrites the file. An empty answer or any
 * exception falls through to LoadCacheAsync, which reads the file and returns the defaults if the
 * file is missing, unreadable or older than 24 hours. The category filter, name check and forced
 * refresh all go through that one method, and ClearCache resets both the file and memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BRIRETO.Models;

namespace BRIRETO.Services
{
    /// <summary>
    /// OID Function 캐시 관리 서비스
    /// </summary>
    public class OidFunctionCacheService
    {
        private readonly IApiService _apiService;
        private readonly string _cacheFilePath;
        /// <summary>
        /// Null until a server response or a cache file has been loaded. ClearCache sets it back to
        /// null, which makes the next call go to the server.
        /// </summary>
        private List<OidFunctionDto>? _cachedFunctions;
        /// <summary>
        /// Local time of the last server load, or the CachedAt value read back from the file. It is
        /// compared with DateTime.Now against _cacheExpiration.
        /// </summary>
        private DateTime _lastUpdateTime;
        private readonly TimeSpan _cacheExpiration = TimeSpan.FromHours(24);

        public OidFunctionCacheService(IApiService apiService)
        {
            _apiService = apiService;
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var cacheDir = Path.Combine(appDataPath, "BRIRETO");
            // CreateDirectory succeeds when the folder already exists, so every instance can
            // create it and SaveCacheAsync can assume it is there.
            Directory.CreateDirectory(cacheDir);
            _cacheFilePath = Path.Combine(cacheDir, "oid_functions_cache.json");
        }

        /// <summary>
        /// OID Function 목록을 가져옵니다
        /// 캐시가 만료되었거나 강제 갱신 시 서버에서 다시 로드합니다
        /// </summary>
        public async Task<List<OidFunctionDto>> GetOidFunctionsAsync(bool forceRefresh = false)
        {
            // 캐시가 유효하고 강제 갱신이 아니면 캐시 반환
            if (!forceRefresh && _cachedFunctions != null && 
                DateTime.Now - _lastUpdateTime < _cacheExpiration)
            {
                // Returns the field's own List instance, so all callers share the same list
                // object.
                return _cachedFunctions;
            }

            try
            {
                // 서버에서 최신 데이터 가져오기
                var functions = await _apiService.GetOidFunctionsAsync();
                
                // An empty server list is treated like a failure. Memory and file are left as they
                // were and control drops to the file fallback, so a blank response never
                // overwrites an existing cache.
                if (functions.Any())
                {
                    _cachedFunctions = functions;
                    _lastUpdateTime = DateTime.Now;
                    
                    // 로컬 캐시 파일에 저장
                    await SaveCacheAsync(functions);
                    
                    return functions;
                }
            }
            catch (Exception)
            {
            }

            // 서버 연결 실패 시 로컬 캐시 파일에서 로드
            return await LoadCacheAsync();
        }

        /// <summary>
        /// 특정 카테고리의 OID Function만 가져옵니다
        /// </summary>
        public async Task<List<OidFunctionDto>> GetOidFunctionsByCategoryAsync(string category, bool forceRefresh = false)
        {
            var allFunctions = await GetOidFunctionsAsync(forceRefresh);
            // Exact, case-sensitive match on Category, and the result is a new list. With the
            // defaults, "Toner" yields the four entries with ids 10 to 13.
            return allFunctions.Where(f => f.Category == category).ToList();
        }

        /// <summary>
        /// OID Function 이름이 유효한지 확인합니다
        /// </summary>
        public async Task<bool> ValidateOidFunctionAsync(string functionName)
        {
            var functions = await GetOidFunctionsAsync();
            // Uses the normal expiry rules, so this may trigger a server call. The match is
            // case-sensitive: with the defaults, "TotalPrintCount" passes and "totalprintcount"
            // does not.
            return functions.Any(f => f.FunctionName == functionName);
        }

        /// <summary>
        /// 캐시를 파일에 저장
        /// </summary>
        private async Task SaveCacheAsync(List<OidFunctionDto> functions)
        {
            try
            {
                // The file stores its own timestamp so that LoadCacheAsync can restore
                // _lastUpdateTime and judge freshness after a restart.
                var cacheData = new OidFunctionCache
                {
                    Functions = functions,
                    CachedAt = DateTime.Now,
                    Version = "1.0"
                };

                // The camelCase policy must match the one in LoadCacheAsync so that property names
                // line up when the file is read back.
                var json = JsonSerializer.Serialize(cacheData, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                // The write runs on a thread-pool thread. Errors are caught below, so a failed
                // save still leaves the server list in memory and returned to the caller.
                await Task.Run(() => File.WriteAllText(_cacheFilePath, json));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 파일에서 캐시를 로드
        /// </summary>
        private async Task<List<OidFunctionDto>> LoadCacheAsync()
        {
            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    var json = await Task.Run(() => File.ReadAllText(_cacheFilePath));
                    var cacheData = JsonSerializer.Deserialize<OidFunctionCache>(json, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });

                    // A file that deserializes to null, or has no Functions list, leads to the
                    // defaults.
                    if (cacheData?.Functions != null)
                    {
                        _cachedFunctions = cacheData.Functions;
                        // Memory is filled even from a stale file, but with the file's timestamp,
                        // so the first check in GetOidFunctionsAsync won't serve it. For example,
                        // a file cached 30 hours ago is held in memory, yet the defaults are
                        // returned.
                        _lastUpdateTime = cacheData.CachedAt;
                        
                        // 캐시가 아직 유효하면 반환
                        if (DateTime.Now - _lastUpdateTime < _cacheExpiration)
                        {
                            return cacheData.Functions;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // 캐시도 없으면 기본값 반환
            return GetDefaultOidFunctions();
        }

        /// <summary>
        /// 기본 OID Function 목록 (서버/캐시 모두 사용 불가 시)
        /// </summary>
        private List<OidFunctionDto> GetDefaultOidFunctions()
        {
            // Builds a new list on every call. These entries are never written to the file or
            // stored in _cachedFunctions.
            return new List<OidFunctionDto>
            {
                new() { OidFunctionId = 1, FunctionName = "TotalPrintCount", DisplayName = "총 출력량", Category = "Counter", DataType = "INTEGER", Unit = "pages" },
                new() { OidFunctionId = 2, FunctionName = "BlackPrintCount", DisplayName = "흑백 출력량", Category = "Counter", DataType = "INTEGER", Unit = "pages" },
                new() { OidFunctionId = 3, FunctionName = "ColorPrintCount", DisplayName = "컬러 출력량", Category = "Counter", DataType = "INTEGER", Unit = "pages" },
                new() { OidFunctionId = 10, FunctionName = "BlackTonerLevel", DisplayName = "흑백 토너", Category = "Toner", DataType = "INTEGER", Unit = "%" },
                new() { OidFunctionId = 11, FunctionName = "CyanTonerLevel", DisplayName = "시안 토너", Category = "Toner", DataType = "INTEGER", Unit = "%" },
                new() { OidFunctionId = 12, FunctionName = "MagentaTonerLevel", DisplayName = "마젠타 토너", Category = "Toner", DataType = "INTEGER", Unit = "%" },
                new() { OidFunctionId = 13, FunctionName = "YellowTonerLevel", DisplayName = "옐로우 토너", Category = "Toner", DataType = "INTEGER", Unit = "%" },
                new() { OidFunctionId = 20, FunctionName = "DeviceStatus", DisplayName = "장치 상태", Category = "Status", DataType = "STRING" },
                new() { OidFunctionId = 21, FunctionName = "PrinterModel", DisplayName = "프린터 모델", Category = "Status", DataType = "STRING" },
                new() { OidFunctionId = 22, FunctionName = "SerialNumber", DisplayName = "시리얼 번호", Category = "Status", DataType = "STRING" }
            };
        }

        /// <summary>
        /// 캐시를 강제로 새로고침
        /// </summary>
        public async Task RefreshCacheAsync()
        {
            // The returned list is discarded. What remains is the memory and file state that
            // GetOidFunctionsAsync leaves behind.
            await GetOidFunctionsAsync(forceRefresh: true);
        }

        /// <summary>
        /// 캐시 파일 삭제 (초기화)
        /// </summary>
        public void ClearCache()
        {
            try
            {
                // Memory is reset first, so a file that cannot be deleted does not keep it.
                _cachedFunctions = null;
                // MinValue makes any later age check exceed 24 hours, on top of the null list that
                // already forces a reload.
                _lastUpdateTime = DateTime.MinValue;
                if (File.Exists(_cacheFilePath))
                {
                    File.Delete(_cacheFilePath);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// OID Function 캐시 데이터 구조
    /// </summary>
    internal class OidFunctionCache
    {
        /// <summary>
        /// Written as functions, cachedAt and version because both sides use the camelCase policy.
        /// </summary>
        public List<OidFunctionDto> Functions { get; set; } = new();
        public DateTime CachedAt { get; set; }
        public string Version { get; set; } = "1.0";
    }
}
