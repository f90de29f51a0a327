/*
 * Generic fallback that decodes any value. It tries a big-endian number for up to eight bytes that
 * are not all printable, then printable UTF-8, then printable ASCII, then a four-byte machine-order
 * integer, then hex.
 * CanDecode accepts all input without looking at the manufacturer list.
 */
using System;
using System.Linq;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// 표준 SNMP 프로토콜 디코더
    /// ASCII 문자열 또는 Big-endian 정수 처리
    /// 대부분의 프린터(HP, Canon, Samsung, Epson, Xerox, Ricoh, Kyocera, Lexmark 등)에서 사용
    /// </summary>
    public class StandardSnmpDecoder : ISnmpDecoder
    {
        public string[] SupportedManufacturers
        {
            get 
            { 
                return new[] 
                { 
                    "HP", "Canon", "Samsung", "Epson", "Xerox", "Ricoh", "Kyocera", "Lexmark", "Dell" 
                }; 
            }
        }

        public int Priority
        {
            get { return 10; } // 낮은 우선순위 (폴백으로 사용)
        }

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            // 표준 디코더는 항상 가능 (폴백)
            return true;
        }

        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // 1차: Big-endian 정수형 처리 (표준 SNMP), 출력 가능한 문자열 제외
            if (data.Length <= 8 && !data.All(b => b >= 32 && b <= 126))
            {
                try
                {
                    long value = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Example: 00 00 01 2C gives 300. Short text is left to the text steps,
                        // so bytes 31 32 give "12".
                        value = (value << 8) | data[i];
                    }
                    
                    // Only an eight-byte value with the top bit set can turn negative.
                    if (value >= 0) // 음수는 무시
                        return value.ToString();
                }
                catch
                {
                }
            }

            // 2차: UTF-8 문자열 (Model 이름 등)
            try
            {
                // Invalid UTF-8 becomes the replacement character, which fails the printable check
                // and moves on to the ASCII step.
                string str = System.Text.Encoding.UTF8.GetString(data);
                // 유효한 ASCII 문자열인지 확인
                if (str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(str))
                {
                    string result = str.Trim();
                    return result;
                }
            }
            catch
            {
            }

            // 3차: ASCII 문자열 (MIB-2 표준)
            try
            {
                // Bytes above 127 are refused, because Encoding.ASCII would turn them into '?'.
                string str = System.Text.Encoding.ASCII.GetString(data);
                if (data.All(b => b < 128) && str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(str))
                {
                    return str.Trim();
                }
            }
            catch
            {
            }

            // 4차: 4바이트 정수 (int32)
            if (data.Length == 4)
            {
                try
                {
                    int value = BitConverter.ToInt32(data, 0);
                    if (value >= 0 && value < int.MaxValue)
                        return value.ToString();
                }
                catch
                {
                }
            }

            // 5차: 16진수 변환 (최후의 수단)
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
