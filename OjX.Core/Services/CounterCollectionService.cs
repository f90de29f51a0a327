/*
 * Reads one printer over SNMP (UDP 161, the printer's community). Each OID mapping is read in
 * Priority order with its own SNMP version ("SNMPv1" -> V1, anything else -> V2c), and its value
 * fills the PrinterCounterData property of the same name as the mapping's FunctionName; the first
 * value read per function wins. A toner level mapping's raw value counts as a percentage only when
 * its TonerCalculationMethod is direct (blank included); otherwise the level stays null unless a
 * TonerCalculation computes it. Every mapping leaves one OidVerificationData line (raw value or
 * error). With a CounterFormula the black, colour and total counts are recomputed from the
 * numeric readings keyed by OidFunctionId (CounterCalculator). With a TonerCalculation the level
 * and max OIDs it names are read and PrinterDataCalculationEngine.CalculateToner turns them into
 * percentages, the method id being resolved from CalculationMethod first.
 * A printer that does not answer costs one timeout: after the first timeout nothing more is sent
 * and the reading comes back failed with IsReachable false. IsSuccess means the printer answered
 * and at least one page count is known. CollectedAt (local time) is set on every reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BRIRETO.Services.Calculators;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using OjX.Core.Models;
using OjX.Core.Services.Calculators;

namespace OjX.Core.Services
{
    public class CounterCollectionService : ICounterCollectionService
    {
        private const int SnmpPort = 161;
        private const int SnmpTimeoutMs = 2000;

        public CounterCollectionService()
        {
        }

        public Task<PrinterCounterData> CollectCountersAsync(Printer printer)
        {
            // Messenger.Get는 동기 호출이므로 스레드 풀에서 수행
            return Task.Run(() => Collect(printer));
        }

        private PrinterCounterData Collect(Printer printer)
        {
            var data = new PrinterCounterData();

            if (string.IsNullOrWhiteSpace(printer.IpAddress) || !IPAddress.TryParse(printer.IpAddress, out var ip))
            {
                return Fail(data, false, string.IsNullOrWhiteSpace(printer.IpAddress)
                    ? "IP 주소가 없습니다."
                    : $"잘못된 IP 주소입니다: {printer.IpAddress}");
            }

            if (printer.OidMappings == null || printer.OidMappings.Count == 0)
            {
                return Fail(data, false, "OID 매핑 정보가 없습니다.");
            }

            var reader = new DeviceReader(new IPEndPoint(ip, SnmpPort), printer.Community);
            var mappings = printer.OidMappings.OrderBy(m => m.Priority).ToList();

            // 기능 ID별 숫자 값 (수식 계산용, 우선순위가 높은 값이 유지됨)
            var counters = new Dictionary<int, long>();

            foreach (var mapping in mappings)
            {
                var read = reader.Read(mapping.Oid, ToVersion(mapping.SnmpVersion));
                var verification = new OidVerificationData
                {
                    FunctionName = mapping.FunctionName,
                    RawValue = read.Raw,
                    Error = read.Error
                };
                data.OidVerificationData.Add(verification);

                if (read.Error != null) continue;

                if (mapping.FunctionName == "DeviceStatus")
                {
                    data.DeviceStatus ??= read.Raw;
                    continue;
                }

                if (read.Number.HasValue)
                {
                    counters.TryAdd(mapping.OidFunctionId, read.Number.Value);
                    // 토너 원시 값은 직접(백분율) 방식일 때만 잔량 %로 사용, 그 밖에는 TonerCalculation이 계산
                    if (!mapping.FunctionName.EndsWith("TonerLevel", StringComparison.Ordinal)
                        || ResolveMethodId(mapping.TonerCalculationMethod) == 0)
                    {
                        SetReading(data, mapping.FunctionName, (int)read.Number.Value);
                    }
                }
                else if (IsNumericFunction(mapping.FunctionName))
                {
                    verification.Error = "숫자 값이 아닙니다.";
                }
            }

            if (!reader.Answered)
            {
                return Fail(data, false, $"프린터가 응답하지 않습니다 ({printer.IpAddress}): {data.OidVerificationData[0].Error}");
            }

            if (!string.IsNullOrWhiteSpace(printer.CounterFormula))
            {
                ApplyFormula(data, printer.CounterFormula, counters);
            }

            if (printer.TonerCalculation != null && !reader.TimedOut)
            {
                ApplyTonerCalculation(data, printer.TonerCalculation, reader, mappings);
            }

            if (!data.TotalPrintCount.HasValue && !data.BlackPrintCount.HasValue && !data.ColorPrintCount.HasValue)
            {
                var firstError = data.OidVerificationData.FirstOrDefault(v => v.Error != null);
                return Fail(data, true, firstError == null
                    ? "카운터 값을 읽지 못했습니다."
                    : $"카운터 값을 읽지 못했습니다: {firstError.FunctionName} - {firstError.Error}");
            }

            data.IsReachable = true;
            data.IsSuccess = true;
            data.CollectedAt = DateTime.Now;
            return data;
        }

        private static PrinterCounterData Fail(PrinterCounterData data, bool isReachable, string message)
        {
            data.IsReachable = isReachable;
            data.IsSuccess = false;
            data.ErrorMessage = message;
            data.CollectedAt = DateTime.Now;
            return data;
        }

        /// <summary>
        /// Black, colour and total (= black + colour) from the formula, but only when at least one
        /// counter the formula names was read; otherwise the mapped values stay.
        /// </summary>
        private static void ApplyFormula(PrinterCounterData data, string formulaJson, Dictionary<int, long> counters)
        {
            var formula = CounterCalculator.Parse(formulaJson);
            var items = (formula.BlackItems ?? new List<CounterFormulaItem>()).Concat(formula.ColorItems ?? new List<CounterFormulaItem>());
            if (!items.Any(i => counters.ContainsKey(i.OidFunctionId))) return;

            long black = CounterCalculator.CalculateBlack(formula, counters);
            long color = CounterCalculator.CalculateColor(formula, counters);
            data.BlackPrintCount = (int)black;
            data.ColorPrintCount = (int)color;
            data.TotalPrintCount = (int)(black + color);
        }

        /// <summary>
        /// Reads every level/max OID the calculation names, then lets the engine compute the
        /// percentages. A colour with a level OID takes the computed value (null when it cannot be
        /// computed); colours without one keep what their mapping gave.
        /// </summary>
        private static void ApplyTonerCalculation(PrinterCounterData data, TonerCalculationInfo info, DeviceReader reader, List<OidMappingInfo> mappings)
        {
            // AutoCollectionService는 CalculationMethod만 채우므로 이름에서 ID를 다시 구함
            info.CalculationMethodId = ResolveMethodId(info.CalculationMethod);

            var oids = new[]
            {
                info.BlackTonerLevelOid, info.BlackTonerMaxOid,
                info.CyanTonerLevelOid, info.CyanTonerMaxOid,
                info.MagentaTonerLevelOid, info.MagentaTonerMaxOid,
                info.YellowTonerLevelOid, info.YellowTonerMaxOid
            };

            var oidValues = new Dictionary<string, int?>();
            foreach (var oid in oids.Where(o => !string.IsNullOrEmpty(o)).Distinct())
            {
                // 같은 OID의 매핑이 있으면 그 버전, 없으면 첫 매핑의 버전
                var version = (mappings.FirstOrDefault(m => m.Oid == oid) ?? mappings[0]).SnmpVersion;
                var read = reader.Read(oid!, ToVersion(version));
                oidValues[oid!] = read.Number.HasValue ? (int)read.Number.Value : null;
            }

            var result = new PrinterDataCalculationEngine().CalculateToner(info, oidValues);

            if (!string.IsNullOrEmpty(info.BlackTonerLevelOid)) data.BlackTonerLevel = result.BlackTonerLevel;
            if (!string.IsNullOrEmpty(info.CyanTonerLevelOid)) data.CyanTonerLevel = result.CyanTonerLevel;
            if (!string.IsNullOrEmpty(info.MagentaTonerLevelOid)) data.MagentaTonerLevel = result.MagentaTonerLevel;
            if (!string.IsNullOrEmpty(info.YellowTonerLevelOid)) data.YellowTonerLevel = result.YellowTonerLevel;
        }

        /// <summary>The engine's method id of a method name; a blank name is Direct (0).</summary>
        private static int ResolveMethodId(string? method)
        {
            return PrinterDataCalculationEngine.ResolveTonerCalculationMethodId(string.IsNullOrWhiteSpace(method) ? "Direct" : method.Trim());
        }

        private static void SetReading(PrinterCounterData data, string functionName, int value)
        {
            switch (functionName)
            {
                case "TotalPrintCount": data.TotalPrintCount ??= value; break;
                case "BlackPrintCount": data.BlackPrintCount ??= value; break;
                case "ColorPrintCount": data.ColorPrintCount ??= value; break;
                case "BlackTonerLevel": data.BlackTonerLevel ??= value; break;
                case "CyanTonerLevel": data.CyanTonerLevel ??= value; break;
                case "MagentaTonerLevel": data.MagentaTonerLevel ??= value; break;
                case "YellowTonerLevel": data.YellowTonerLevel ??= value; break;
            }
        }

        private static bool IsNumericFunction(string functionName)
        {
            return functionName is "TotalPrintCount" or "BlackPrintCount" or "ColorPrintCount"
                or "BlackTonerLevel" or "CyanTonerLevel" or "MagentaTonerLevel" or "YellowTonerLevel";
        }

        private static VersionCode ToVersion(string? snmpVersion)
        {
            return string.Equals(snmpVersion, "SNMPv1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(snmpVersion, "v1", StringComparison.OrdinalIgnoreCase)
                ? VersionCode.V1
                : VersionCode.V2;
        }

        /// <summary>
        /// One GET per OID against one printer, each OID read at most once. Answered turns true
        /// at the first reply of any kind; after the first timeout every further read is skipped.
        /// </summary>
        private sealed class DeviceReader
        {
            private readonly IPEndPoint _endpoint;
            private readonly OctetString _community;
            private readonly Dictionary<string, ReadResult> _cache = new();

            public DeviceReader(IPEndPoint endpoint, string community)
            {
                _endpoint = endpoint;
                _community = new OctetString(community);
            }

            public bool Answered { get; private set; }
            public bool TimedOut { get; private set; }

            public ReadResult Read(string oid, VersionCode version)
            {
                if (TimedOut) return new ReadResult(null, null, "건너뜀: 프린터 응답 없음");
                if (_cache.TryGetValue(oid, out var cached)) return cached;

                ReadResult result;
                try
                {
                    var reply = Messenger.Get(version, _endpoint, _community,
                        new List<Variable> { new Variable(new ObjectIdentifier(oid)) }, SnmpTimeoutMs);
                    Answered = true;
                    result = FromData(reply.Count > 0 ? reply[0].Data : null);
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                    TimedOut = true;
                    return new ReadResult(null, null, $"응답 없음 (시간 초과 {SnmpTimeoutMs}ms)");
                }
                catch (SocketException ex)
                {
                    // 네트워크 오류도 응답 없음과 같이 취급
                    TimedOut = true;
                    return new ReadResult(null, null, $"응답 없음 ({ex.SocketErrorCode})");
                }
                catch (ErrorException ex)
                {
                    // SNMPv1의 noSuchName 등: 장치는 응답함
                    Answered = true;
                    result = new ReadResult(null, null, ex.Message);
                }
                catch (Exception ex)
                {
                    result = new ReadResult(null, null, ex.Message);
                }

                _cache[oid] = result;
                return result;
            }

            private static ReadResult FromData(ISnmpData? data)
            {
                switch (data)
                {
                    case null:
                        return new ReadResult(null, null, "값 없음");
                    case NoSuchObject:
                    case NoSuchInstance:
                    case EndOfMibView:
                        return new ReadResult(null, null, $"OID 없음 ({data})");
                    case Integer32 i:
                        return new ReadResult(i.ToString(), i.ToInt32(), null);
                    case Counter32 c:
                        return new ReadResult(c.ToString(), c.ToUInt32(), null);
                    case Gauge32 g:
                        return new ReadResult(g.ToString(), g.ToUInt32(), null);
                    case TimeTicks t:
                        return new ReadResult(t.ToString(), t.ToUInt32(), null);
                    case Counter64 c64:
                        return new ReadResult(c64.ToString(), (long)c64.ToUInt64(), null);
                    default:
                        // OctetString 등: 숫자 문자열이면 숫자로도 사용
                        var text = data.ToString() ?? string.Empty;
                        return new ReadResult(text, long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null, null);
                }
            }
        }

        private sealed record ReadResult(string? Raw, long? Number, string? Error);
    }
}
