/*
 * Claims data for its listed manufacturer only when the first byte is one of the tags 0xA1 to
 * 0xA4. It decodes the data as a run of records: a one-byte tag, two skipped bytes, a one-byte
 * length and a big-endian value. Decode joins the parsed records into one text line of hex tags
 * and decimal values, or returns an empty string when nothing parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// Brother SNMP 프로토콜 (TLV: Type-Length-Value) 디코더
    /// Brother 프린터는 TLV 형식으로 데이터를 인코딩함
    /// </summary>
    public class BrotherTlvDecoder : ISnmpDecoder
    {
        public string[] SupportedManufacturers
        {
            get { return new[] { "Brother" }; }
        }

        public int Priority
        {
            get { return 1; }
        }

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            // Brother 제조사의 데이터인지 확인
            if (!SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase))
                return false;
                
            // An empty array is never claimed, so such data falls through to later decoders in the
            // factory.
            if (data.Length != 0)
            {
                // TLV 형식 확인 (첫 바이트가 태그)
                // 허용 태그: 0xA1~0xA4
                byte firstByte = data[0];
                return (firstByte == 0xA1 || firstByte == 0xA2 || firstByte == 0xA3 || firstByte == 0xA4);
            }
            
            return false;
        }

        public string Decode(byte[] data)
        {
            var tlv = ParseBrotherTlv(data);
            if (tlv.Count == 0)
                return string.Empty;

            // 모든 TLV 항목을 문자열로 결합하여 반환
            return $"TLV:{string.Join(",", tlv.Select(kv => $"{kv.Key:X2}={kv.Value}"))}";
        }

        /// <summary>
        /// Brother TLV 형식 파싱
        /// TLV 구조: [태그(1바이트)] [미사용(2바이트)] [길이(1바이트)] [값(N바이트)] 반복
        /// </summary>
        private Dictionary<byte, long> ParseBrotherTlv(byte[] bytes)
        {
            var result = new Dictionary<byte, long>();
            int offset = 0;
            
            // A record is read only while at least five bytes remain from offset. Otherwise, or at
            // a 0xFF tag, parsing stops and the records read so far are kept.
            while (offset < bytes.Length)
            {
                // 종료 태그 확인: 0xFF
                if (bytes[offset] == 0xFF || offset + 4 >= bytes.Length)
                    break;
                    
                try
                {
                    // TLV 파싱: [Type(1)] [미사용(2)] [Length(1)] [Value(N)]
                    byte type = bytes[offset];
                    byte length = bytes[offset + 3];
                    
                    // Length가 유효하지 않으면 종료
                    if (offset + 4 + length > bytes.Length)
                        break;
                    
                    // Value 추출
                    long value = 0;
                    for (int i = 0; i < length; i++)
                    {
                        // Example: record A1 00 00 02 01 F4 gives tag 0xA1 with value 500, and
                        // Decode prints "TLV:A1=500".
                        value = (value << 8) | bytes[offset + 4 + i];
                    }
                    
                    // A repeated tag overwrites its earlier value.
                    result[type] = value;
                    offset += 4 + length;
                }
                catch
                {
                    break;
                }
            }
            
            return result;
        }
    }
}
