/*
 * Decodes values for its listed spellings, preferring text. It tries a NUL-terminated run of
 * printable bytes first, then the whole array as ASCII, then a big-endian integer of up to eight
 * bytes, and finally uppercase hex. Both text paths go through CleanHpModelName, which collapses
 * whitespace and turns a leading maker name into "HP "; text without one, such as a serial or a
 * status word, keeps its own form.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// HP SNMP 프로토콜 디코더
    /// HP 프린터는 ASCII 문자열 또는 바이너리 데이터 혼합 사용
    /// Model 정보: "Hewlett-Packard" 접두사를 "HP"로 변경
    /// </summary>
    public class HpDecoder : ISnmpDecoder
    {
        public string[] SupportedManufacturers
        {
            get { return new[] { "HP", "Hewlett-Packard", "Hewlett Packard" }; }
        }

        public int Priority
        {
            get { return 2; } // StandardSnmpDecoder보다 우선순위 높음
        }

        public bool CanDecode(string manufacturer, string model, byte[] data)
        {
            // Matches the three spellings case-insensitively; the factory tries this decoder
            // before the fallback one.
            return SupportedManufacturers.Contains(manufacturer, StringComparer.OrdinalIgnoreCase);
        }

        public string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            // 1차: 출력 가능한 ASCII 문자만으로 된 문자열 (NULL 종료)
            try
            {
                // An empty return means the first pass rejected the data, not that the value was
                // empty.
                string asciiText = ExtractPrintableAscii(data);
                if (!string.IsNullOrEmpty(asciiText))
                    return asciiText;
            }
            catch
            {
            }

            // 2차: ASCII 문자열 (표준)
            try
            {
                string str = Encoding.ASCII.GetString(data);
                // Reached when the first pass met a control byte such as a tab. Whitespace is
                // allowed here; bytes above 127, which Encoding.ASCII would turn into '?', are not.
                if (data.All(b => b < 128) && str.All(c => (c >= 32 && c <= 126) || char.IsWhiteSpace(c)) && !string.IsNullOrWhiteSpace(str))
                {
                    string result = str.Trim();
                    
                    // "Hewlett-Packard" 접두사 정리: "HP MODEL" 형식으로 변경
                    result = CleanHpModelName(result);
                    return result;
                }
            }
            catch
            {
            }

            // 3차: Big-endian 정수 (최후의 수단)
            if (data.Length <= 8)
            {
                try
                {
                    long value = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Mostly binary data reaches this step: 01 F4 gives 500. Data starting
                        // with 0x00 yields nothing in the first pass and fails the second on the
                        // NUL character.
                        value = (value << 8) | data[i];
                    }
                    
                    if (value >= 0)
                        return value.ToString();
                }
                catch
                {
                }
            }

            // 4차: 16진수 변환 (기본값)
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// 바이트 배열에서 출력 가능한 ASCII 문자열 추출
        /// NULL 바이트에서 종료, 그 외 비ASCII 바이트가 있으면 빈 문자열 반환
        /// </summary>
        private string ExtractPrintableAscii(byte[] data)
        {
            try
            {
                var result = new StringBuilder();
                bool hasNonAscii = false;
                
                // 모든 바이트 순회
                foreach (byte b in data)
                {
                    if (b >= 32 && b <= 126)
                    {
                        result.Append((char)b);
                    }
                    else if (b == 0)
                    {
                        // Bytes after the first NUL are ignored, so padding after the text does
                        // not matter.
                        break; // NULL 종료
                    }
                    else
                    {
                        // Any control byte or byte above 126 before the NUL rejects the whole
                        // string, even if printable bytes were collected.
                        hasNonAscii = true;
                    }
                }
                
                string resultStr = result.ToString().Trim();
                if (resultStr.Length > 0 && !hasNonAscii)
                {
                    // "Hewlett-Packard" 정리
                    return CleanHpModelName(resultStr);
                }
            }
            catch
            {
            }
            
            return string.Empty;
        }

        /// <summary>
        /// HP 모델명 정리: "Hewlett-Packard" → "HP"로 변환
        /// </summary>
        private string CleanHpModelName(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName))
                return modelName;
                
            // "Hewlett-Packard MODEL" → "MODEL" (접두사 제거)
            string withoutMaker = Regex.Replace(modelName, @"^(Hewlett-Packard|Hewlett Packard|HP)\s*", "", RegexOptions.IgnoreCase);
            bool hadMakerPrefix = withoutMaker.Length < modelName.Length;
            modelName = withoutMaker;
            
            // 공백 정리
            modelName = Regex.Replace(modelName, @"\s+", " "); // 연속 공백 → 단일 공백
            modelName = modelName.Trim();
            
            // 제조사 접두사가 있던 경우에만 "HP"로 시작하도록 보장
            if (hadMakerPrefix && !modelName.StartsWith("HP", StringComparison.OrdinalIgnoreCase))
            {
                // "Hewlett-Packard LaserJet" becomes "HP LaserJet", while a word like "Ready" or
                // a serial stays as it is.
                modelName = "HP " + modelName;
            }
            
            return modelName;
        }
    }
}
