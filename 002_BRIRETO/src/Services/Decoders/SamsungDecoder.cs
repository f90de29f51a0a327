/*
 * Decodes values from its listed names text first: printable UTF-8, then a big-endian integer of
 * up to eight bytes, then printable ASCII, then hex.
 */
using System;
using System.Linq;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// Samsung SNMP 프로토콜 디코더
    /// Samsung 프린터는 일반적으로 UTF-8 문자열 또는 표준 정수 사용
    /// </summary>
    public class SamsungDecoder : ISnmpDecoder
    {
        public string[] SupportedManufacturers
        {
            get { return new[] { "Samsung", "Samsung Electronics" }; }
        }

        public int Priority
        {
            get { return 3; } // StandardSnmpDecoder보다 우선순위 높음
        }

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            return SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase);
        }

        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // 1차: UTF-8 문자열 (Samsung은 주로 문자열 기반 응답)
            try
            {
                string str = System.Text.Encoding.UTF8.GetString(data);
                // Because text wins, short printable payloads stay text: bytes 31 32 give "12"
                // rather than 12594.
                if (str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(str))
                {
                    string result = str.Trim();
                    return result;
                }
            }
            catch (Exception)
            {
            }

            // 2차: Big-endian 정수형 처리
            if (data.Length <= 8)
            {
                try
                {
                    long value = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Reached by data with control or non-ASCII bytes; 01 F4 gives 500.
                        value = (value << 8) | data[i];
                    }
                    
                    if (value >= 0)
                        return value.ToString();
                }
                catch (Exception)
                {
                }
            }

            // 3차: ASCII 문자열
            try
            {
                string str = System.Text.Encoding.ASCII.GetString(data);
                // Only data longer than eight bytes, or eight with the top bit set, gets here.
                // Bytes above 127 are refused, because Encoding.ASCII would map them to '?'.
                if (data.All(b => b < 128) && str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(str))
                {
                    return str.Trim();
                }
            }
            catch (Exception)
            {
            }

            // 4차: 16진수 변환 (최후의 수단)
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
