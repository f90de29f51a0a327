/*
 * Decodes values from its listed manufacturer by trying a big-endian integer (for data that is not
 * all printable), then printable ASCII text, then an uppercase hex string, and returns the first
 * that succeeds.
 */
using System;
using System.Linq;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// Canon SNMP 프로토콜 디코더
    /// Canon 프린터는 일반적으로 Big-endian 정수 또는 표준 SNMP GET 사용
    /// </summary>
    public class CanonDecoder : ISnmpDecoder
    {
        public string[] SupportedManufacturers
        {
            get { return new[] { "Canon" }; }
        }

        public int Priority
        {
            get { return 3; } // StandardSnmpDecoder보다 우선순위 높음
        }

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            // Claims every payload from its manufacturer, whatever its length or content.
            return SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase);
        }

        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;
            
            // 1차: Canon은 보통 표준 SNMP INTEGER (Big-endian) 형식 사용, 출력 가능한 문자열 제외
            if (data.Length <= 8 && !data.All(b => b >= 32 && b <= 126))
            {
                try
                {
                    // A payload of up to eight bytes that is not all printable becomes a number
                    // here, while short text such as "ABC" goes on to the ASCII step. Only an
                    // eight-byte value with the top bit set turns negative and moves on.
                    long value = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        value = (value << 8) | data[i];
                    }
                    
                    if (value >= 0)
                        return value.ToString();
                }
                catch (Exception)
                {
                }
            }

            // 2차: ASCII 문자열 (Model 이름 등)
            try
            {
                string str = System.Text.Encoding.ASCII.GetString(data);
                // Accepts only printable ASCII or whitespace that is not all blank. Bytes above 127
                // are refused, because Encoding.ASCII would return them as '?'.
                if (data.All(b => b < 128) && str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(str))
                {
                    string result = str.Trim();
                    return result;
                }
            }
            catch (Exception)
            {
            }

            // 3차: 16진수 변환 (최후의 수단)
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
