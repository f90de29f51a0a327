/*
 * Decodes values for its listed names by trying a big-endian integer for up to eight bytes that
 * are not all printable, then printable ASCII, then printable UTF-8, then hex.
 */
using System;
using System.Linq;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// Xerox SNMP 프로토콜 디코더
    /// Xerox 프린터는 일반적으로 표준 Big-endian 정수 또는 ASCII 문자열 사용
    /// </summary>
    public class XeroxDecoder : ISnmpDecoder
    {
        public string[] SupportedManufacturers
        {
            get { return new[] { "Xerox", "Fuji Xerox", "FujiXerox", "Fuji" }; }
        }

        public int Priority
        {
            get { return 3; } // StandardSnmpDecoder보다 우선순위 높음
        }

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            // The list also holds "Fuji" alone, so a device reported under just that name is
            // claimed here too.
            return SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase);
        }

        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // 1차: Big-endian 정수형 처리 (Xerox Engine Life 등), 출력 가능한 문자열 제외
            if (data.Length <= 8 && !data.All(b => b >= 32 && b <= 126))
            {
                try
                {
                    long value = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Bytes 00 00 01 2C give 300, while short text such as "C70" goes on to
                        // the ASCII step.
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
                // Bytes above 127 are refused here, because Encoding.ASCII would turn them into
                // '?', which counts as printable.
                if (data.All(b => b < 128) && str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(str))
                {
                    string result = str.Trim();
                    return result;
                }
            }
            catch (Exception)
            {
            }

            // 3차: UTF-8 문자열 (표준 SNMP)
            try
            {
                string str = System.Text.Encoding.UTF8.GetString(data);
                if (str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(str))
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
