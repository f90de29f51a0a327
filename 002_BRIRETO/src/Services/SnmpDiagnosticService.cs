/*
 * Tells apart a device that cannot be reached from one that answers but has SNMP off or the wrong
 * community string. DiagnoseAsync pings first and stops there on failure. It then sends the same
 * sysDescr GET once with SNMP v1 and once with v2c, and if either answers it reads the description
 * with the preferred version. Every probe catches its own exceptions and reports false or null, so
 * the caller always gets a filled SnmpDiagnosticResult instead of an exception.
 * SnmpDiagnosticResult turns its flags into a recommended version and a short multi-line summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace BRIRETO.Services
{
    /// <summary>
    /// SNMP 진단 및 문제 해결 서비스
    /// IP 살아있음 vs SNMP 동작 구분
    /// </summary>
    public class SnmpDiagnosticService
    {
        /// <summary>
        /// Milliseconds, used as the ping timeout and as each SNMP request timeout. A device that
        /// answers ping but not SNMP therefore waits out about two of these, one per version,
        /// before the result returns.
        /// </summary>
        private const int DefaultTimeout = 3000;

        /// <summary>
        /// Runs the probes strictly one after another. The community string is recorded in the
        /// result even when no probe succeeds.
        /// </summary>
        public async Task<SnmpDiagnosticResult> DiagnoseAsync(string ipAddress, string community = "public")
        {
            var result = new SnmpDiagnosticResult
            {
                IpAddress = ipAddress,
                Community = community
            };

            try
            {
                // 1. Ping 테스트 (IP 살아있음 확인)
                result.PingSuccessful = await TestPingAsync(ipAddress);
                // Without a ping reply both SNMP flags and IsSnmpWorking stay false. A host that
                // blocks ping but answers SNMP is therefore reported as unreachable.
                if (!result.PingSuccessful)
                {
                    result.ErrorMessage = "프린터에 도달할 수 없습니다. IP 주소와 네트워크 연결을 확인하세요.";
                    return result;
                }

                // 2. SNMP v1 테스트
                result.SnmpV1Available = await TestSnmpAsync(ipAddress, community, VersionCode.V1);

                // 3. SNMP v2c 테스트
                result.SnmpV2Available = await TestSnmpAsync(ipAddress, community, VersionCode.V2);

                // 4. 시스템 설명 가져오기
                if (result.SnmpV2Available || result.SnmpV1Available)
                {
                    // v2c is preferred when both versions answered. IsSnmpWorking is set even if
                    // the description read that follows returns null.
                    var version = result.SnmpV2Available ? VersionCode.V2 : VersionCode.V1;
                    result.SystemDescription = await GetSystemDescriptionAsync(ipAddress, community, version);
                    result.IsSnmpWorking = true;
                }
                else
                {
                    result.ErrorMessage = "SNMP가 비활성화되어 있거나 Community 문자열이 틀렸습니다.";
                }
            }
            catch (Exception ex)
            {
                // Reached only if something outside the probe helpers throws, since each helper
                // swallows its own exceptions. Flags already set stay in the result.
                result.ErrorMessage = "진단 중 오류: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Any exception from Ping, such as for a host string that cannot be resolved, becomes
        /// false, the same as a timeout or a non-success status.
        /// </summary>
        private async Task<bool> TestPingAsync(string ipAddress)
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(ipAddress, DefaultTimeout);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> TestSnmpAsync(string ipAddress, string community, VersionCode version)
        {
            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        // Only a literal IP address is accepted. Any other string returns false
                        // without sending a request, even if the ping step reached it.
                        if (!IPAddress.TryParse(ipAddress, out var ipAddr))
                            return false;

                        var endpoint = new IPEndPoint(ipAddr, 161);
                        var commStr = new OctetString(community);
                        var sysDescrOid = new ObjectIdentifier("1.3.6.1.2.1.1.1.0");

                        // 간단한 GET 요청
                        var result = Messenger.Get(
                            version,
                            endpoint,
                            commStr,
                            new List<Variable> { new Variable(sysDescrOid) },
                            DefaultTimeout);

                        // Any response carrying at least one variable counts as success; the
                        // returned value is not inspected.
                        return result.Count > 0;
                    }
                    catch
                    {
                        return false;
                    }
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Repeats the same GET as TestSnmpAsync to fetch the text. A bad address, an empty
        /// response and an exception all yield null.
        /// </summary>
        private async Task<string?> GetSystemDescriptionAsync(string ipAddress, string community, VersionCode version)
        {
            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        if (!IPAddress.TryParse(ipAddress, out var ipAddr))
                            return (string?)null;

                        var endpoint = new IPEndPoint(ipAddr, 161);
                        var commStr = new OctetString(community);
                        var sysDescrOid = new ObjectIdentifier("1.3.6.1.2.1.1.1.0");

                        var result = Messenger.Get(
                            version,
                            endpoint,
                            commStr,
                            new List<Variable> { new Variable(sysDescrOid) },
                            DefaultTimeout);

                        if (result.Count > 0)
                        {
                            return result[0].Data.ToString();
                        }
                    }
                    catch
                    {
                    }
                    return (string?)null;
                });
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// SNMP 진단 결과
    /// </summary>
    public class SnmpDiagnosticResult
    {
        public string IpAddress { get; set; } = string.Empty;
        public string Community { get; set; } = string.Empty;
        public bool PingSuccessful { get; set; }
        public bool SnmpV1Available { get; set; }
        public bool SnmpV2Available { get; set; }
        public bool IsSnmpWorking { get; set; }
        public string? SystemDescription { get; set; }
        public string? ErrorMessage { get; set; }
        
        /// <summary>
        /// Uses the same preference as DiagnoseAsync: v2c over v1, then a "none" text when neither
        /// answered.
        /// </summary>
        public string GetRecommendedVersion()
        {
            if (SnmpV2Available) return "v2c";
            if (SnmpV1Available) return "v1";
            return "없음";
        }

        /// <summary>
        /// Stages are checked in order so the first failing one decides the text: no ping first,
        /// then no SNMP, otherwise success.
        /// </summary>
        public string GetDiagnosticSummary()
        {
            if (!PingSuccessful)
            {
                return "? 프린터에 도달할 수 없습니다.\n" +
                       "? IP 주소 확인\n" +
                       "? 네트워크 연결 확인\n" +
                       "? 프린터 전원 확인";
            }

            if (!IsSnmpWorking)
            {
                return "? SNMP가 작동하지 않습니다.\n" +
                       "? 프린터에서 SNMP 활성화\n" +
                       "? Community 문자열 확인 (기본: public)\n" +
                       "? 방화벽 포트 161 확인";
            }

            // The description is cut to at most 50 characters and "..." is always appended. An
            // 80-character description shows its first 50 characters then "...", and a null one
            // shows the unknown text followed by "...".
            return $"? SNMP 연결 성공\n" +
                   $"? 권장 버전: {GetRecommendedVersion()}\n" +
                   $"? 프린터: {(SystemDescription?.Substring(0, Math.Min(50, SystemDescription.Length)) ?? "알 수 없음")}...";
        }
    }
}
