/*
 * Turns values from its listed manufacturer into text. Printable ASCII is returned as text (model
 * names, serials); otherwise it tries a four-byte big-endian integer, then a big-endian number from
 * the first eight bytes, then hex.
 */
using System;
using System.Linq;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// Konica Minolta SNMP 프로토콜 디코더
    /// Konica Minolta는 정수형 값 사용
    /// </summary>
    public class KonicaMinoltaDecoder : ISnmpDecoder
    {
        public string[] SupportedManufacturers
        {
            get { return new[] { "Konica Minolta", "KonicaMinolta" }; }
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
            // 0차: 출력 가능한 ASCII 문자열 (모델명, 시리얼 등)
            if (data.Length > 0 && data.All(b => b >= 32 && b <= 126))
                return System.Text.Encoding.ASCII.GetString(data).Trim();

            // 1차: 4바이트 정수형 (SNMP 바이트 순서, Big-endian)
            if (data.Length == 4)
            {
                // Bytes 00 00 01 2C give 300.
                int intValue = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data);
                if (intValue >= 0)
                {
                    return intValue.ToString();
                }
            }
            
            // 2차: 바이트 배열을 정수로 변환 (Big-endian 순서)
            long value = 0;
            // Only the first eight bytes count. An empty array leaves value at 0 and returns "0".
            for (int i = 0; i < Math.Min(data.Length, 8); i++)
            {
                value = (value << 8) | data[i];
            }
            
            if (value >= 0)
                return value.ToString();

            // 3차: 16진수 변환 (기본값)
            return BitConverter.ToString(data).Replace("-", "");
        }
    }
}
