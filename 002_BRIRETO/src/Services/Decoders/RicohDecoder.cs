/*
 * Handles its listed manufacturer names only for four- or eight-byte payloads. It reads them as a
 * big-endian number, then as printable UTF-8 text, then as hex.
 */
using System;
using System.Linq;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// Ricoh SNMP 프로토콜 디코더
    /// Ricoh는 표준 Big-endian 정수 형식 사용
    /// </summary>
    public class RicohDecoder : ISnmpDecoder
    {
        public string[] SupportedManufacturers
        {
            get { return new[] { "Ricoh", "Gestetner", "Lanier", "Savin" }; }
        }

        public int Priority
        {
            get { return 2; } // StandardSnmpDecoder보다 우선순위 높음
        }

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            if (!SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase))
                return false;
                
            // Ricoh는 보통 4바이트 또는 8바이트 정수 값 사용
            return data.Length == 4 || data.Length == 8;
        }

        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // 1차: Big-endian 정수형 처리 (표준 SNMP)
            try
            {
                long value = 0;
                int length = Math.Min(data.Length, 8);
                
                for (int i = 0; i < length; i++)
                {
                    value = (value << 8) | data[i];
                }
                
                // A four-byte value is always non-negative here. Text is tried only for eight-byte
                // values with the top bit set, or for other lengths when Decode is called
                // directly.
                if (value >= 0)
                    return value.ToString();
            }
            catch
            {
            }

            // 2차: UTF-8 문자열 (Model 이름)
            try
            {
                string str = System.Text.Encoding.UTF8.GetString(data);
                // Any character outside printable ASCII, including the replacement character for
                // invalid UTF-8, sends the data on to hex.
                if (str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)))
                {
                    string result = str.Trim();
                    if (!string.IsNullOrWhiteSpace(result))
                        return result;
                }
            }
            catch
            {
            }

            // 3차: 16진수 변환 (최후의 수단)
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
