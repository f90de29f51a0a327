/*
 * Chooses a decoder for each raw SNMP value and runs it. Each decoder is asked in Priority order
 * whether it can handle the manufacturer, model and bytes, and the first to accept is used.
 * StandardSnmpDecoder accepts everything, so it ends every search.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// SNMP 프로토콜 디코더 팩토리
    /// 제조사별 디코더를 우선순위 순으로 선택하고 실행
    /// </summary>
    public class SnmpDecoderFactory
    {
        private readonly List<ISnmpDecoder> _decoders;

        public SnmpDecoderFactory()
        {
            // OrderBy below is stable, so decoders with equal priority keep this listed order:
            // HpDecoder before RicohDecoder, CanonDecoder before SamsungDecoder.
            _decoders = new List<ISnmpDecoder>
            {
                new BrotherTlvDecoder(),        // Priority: 1
                new HpDecoder(),                // Priority: 2
                new RicohDecoder(),             // Priority: 2
                new CanonDecoder(),             // Priority: 3
                new SamsungDecoder(),           // Priority: 3
                new XeroxDecoder(),             // Priority: 3
                new KonicaMinoltaDecoder(),     // Priority: 3
                new StandardSnmpDecoder()       // Priority: 10 (마지막 - 폴백)
            };
            
            // 우선순위에 따라 정렬 (낮은 숫자가 먼저 실행)
            _decoders = _decoders.OrderBy(d => d.Priority).ToList();
        }

        /// <summary>
        /// 제조사 정보에 따라 적절한 디코더 반환
        /// </summary>
        public ISnmpDecoder GetDecoder(string manufacturer, string model, byte[] data)
        {
            foreach (var decoder in _decoders)
            {
                // Every decoder shown matches manufacturers case-insensitively. A
                // BrotherTlvDecoder value whose first byte is not a tag matches no other maker
                // decoder and goes to the standard one.
                if (decoder.CanDecode(manufacturer, model, data))
                    return decoder;
            }
            
            // 폴백: StandardSnmpDecoder
            return _decoders.Last();
        }

        /// <summary>
        /// 데이터를 읽고 디코딩 (통합 함수)
        /// </summary>
        public string Decode(string manufacturer, string model, byte[] data)
        {
            var decoder = GetDecoder(manufacturer, model, data);
            
            try
            {
                // If the chosen decoder throws, the result falls back to the uppercase hex of the
                // raw bytes.
                return decoder.Decode(data);
            }
            catch (Exception)
            {
                // 디코딩 실패 시 16진수로 폴백
                return BitConverter.ToString(data).Replace("-", "");
            }
        }
    }
}
