/*
 * One manufacturer's way of turning a raw SNMP octet string into text. SnmpDecoderFactory asks the
 * decoders in ascending Priority whether they CanDecode a value and runs the first that accepts.
 */
namespace BRIRETO.Services.Decoders
{
    /// <summary>
    /// SNMP 디코더 인터페이스
    /// </summary>
    public interface ISnmpDecoder
    {
        string[] SupportedManufacturers { get; }

        /// <summary>
        /// 낮은 숫자가 먼저 실행
        /// </summary>
        int Priority { get; }

        bool CanDecode(string manufacturer, string model, byte[] data);
        string Decode(byte[] data);
    }
}
