// Stand-in for the BER (ASN.1 Basic Encoding Rules) coding inside the package Lextm.SharpSnmpLib
// (not served here): definite lengths, single-byte tags, the SNMP value types.
using System;
using System.Collections.Generic;
using System.Net;

namespace Lextm.SharpSnmpLib
{
    internal static class Ber
    {
        public const byte Sequence = 0x30;

        /// <summary>Tag, length and the concatenated contents.</summary>
        public static byte[] Tlv(byte tag, params byte[][] contents)
        {
            int length = 0;
            foreach (var c in contents) length += c.Length;
            var output = new List<byte>(length + 6) { tag };
            if (length < 0x80)
            {
                output.Add((byte)length);
            }
            else
            {
                var lengthBytes = new List<byte>();
                for (int l = length; l > 0; l >>= 8) lengthBytes.Insert(0, (byte)l);
                output.Add((byte)(0x80 | lengthBytes.Count));
                output.AddRange(lengthBytes);
            }
            foreach (var c in contents) output.AddRange(c);
            return output.ToArray();
        }

        public static byte[] Integer(long value) => Tlv((byte)SnmpType.Integer32, SignedContent(value));

        public static byte[] Encode(ISnmpData data)
        {
            byte[] content = data switch
            {
                Integer32 i => SignedContent(i.ToInt32()),
                OctetString s => s.Raw,
                Null or NoSuchObject or NoSuchInstance or EndOfMibView => Array.Empty<byte>(),
                ObjectIdentifier o => OidContent(o.ToNumerical()),
                IP ip => ip.ToIPAddress().GetAddressBytes(),
                Counter32 c => UnsignedContent(c.ToUInt32()),
                Gauge32 g => UnsignedContent(g.ToUInt32()),
                TimeTicks t => UnsignedContent(t.ToUInt32()),
                Counter64 c => UnsignedContent(c.ToUInt64()),
                _ => throw new NotSupportedException($"Cannot encode {data.GetType().Name}."),
            };
            return Tlv((byte)data.TypeCode, content);
        }

        public static ISnmpData Decode(byte tag, ReadOnlySpan<byte> content)
        {
            switch ((SnmpType)tag)
            {
                case SnmpType.Integer32:
                    long v = DecodeSigned(content);
                    if (v < int.MinValue || v > int.MaxValue) throw new FormatException("INTEGER out of Integer32 range.");
                    return new Integer32((int)v);
                case SnmpType.OctetString: return new OctetString(content.ToArray());
                case SnmpType.Null: return new Null();
                case SnmpType.ObjectIdentifier: return new ObjectIdentifier(DecodeOid(content));
                case SnmpType.IPAddress:
                    if (content.Length != 4) throw new FormatException("IpAddress must be 4 bytes.");
                    return new IP(new IPAddress(content));
                case SnmpType.Counter32: return new Counter32(checked((uint)DecodeUnsigned(content)));
                case SnmpType.Gauge32: return new Gauge32(checked((uint)DecodeUnsigned(content)));
                case SnmpType.TimeTicks: return new TimeTicks(checked((uint)DecodeUnsigned(content)));
                case SnmpType.Counter64: return new Counter64(DecodeUnsigned(content));
                case SnmpType.NoSuchObject: return new NoSuchObject();
                case SnmpType.NoSuchInstance: return new NoSuchInstance();
                case SnmpType.EndOfMibView: return new EndOfMibView();
                // An unlisted tag such as Opaque (0x44) throws FormatException in this stub, while
                // the library has an Opaque data type that such a tag decodes to.
                default: throw new FormatException($"Unsupported value tag 0x{tag:X2}.");
            }
        }

        public static long DecodeSigned(ReadOnlySpan<byte> content)
        {
            if (content.Length == 0 || content.Length > 8) throw new FormatException("Bad INTEGER length.");
            long value = (sbyte)content[0];
            for (int i = 1; i < content.Length; i++) value = (value << 8) | content[i];
            return value;
        }

        private static ulong DecodeUnsigned(ReadOnlySpan<byte> content)
        {
            // Leading zero bytes (the sign pad) are skipped; a set top bit is read as unsigned,
            // which some agents send for large counters.
            int start = 0;
            while (start < content.Length - 1 && content[start] == 0) start++;
            if (content.Length == 0 || content.Length - start > 8) throw new FormatException("Bad unsigned length.");
            ulong value = 0;
            for (int i = start; i < content.Length; i++) value = (value << 8) | content[i];
            return value;
        }

        private static byte[] SignedContent(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
            return bytes.ToArray();
        }

        private static byte[] UnsignedContent(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (value != 0);
            if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
            return bytes.ToArray();
        }

        private static byte[] OidContent(uint[] arcs)
        {
            var bytes = new List<byte>();
            AddBase128(bytes, arcs[0] * 40UL + arcs[1]);
            for (int i = 2; i < arcs.Length; i++) AddBase128(bytes, arcs[i]);
            return bytes.ToArray();
        }

        private static void AddBase128(List<byte> bytes, ulong value)
        {
            int at = bytes.Count;
            bytes.Add((byte)(value & 0x7F));
            for (value >>= 7; value != 0; value >>= 7) bytes.Insert(at, (byte)(0x80 | (value & 0x7F)));
        }

        private static uint[] DecodeOid(ReadOnlySpan<byte> content)
        {
            var subIds = new List<ulong>();
            ulong current = 0;
            int used = 0;
            foreach (byte b in content)
            {
                if (++used > 5) throw new FormatException("OID sub-identifier too long.");
                current = (current << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) == 0)
                {
                    subIds.Add(current);
                    current = 0;
                    used = 0;
                }
            }
            if (subIds.Count == 0 || used != 0) throw new FormatException("Bad OBJECT IDENTIFIER.");

            var arcs = new uint[subIds.Count + 1];
            ulong first = subIds[0];
            arcs[0] = first < 40 ? 0u : first < 80 ? 1u : 2u;
            arcs[1] = checked((uint)(first - arcs[0] * 40UL));
            for (int i = 1; i < subIds.Count; i++) arcs[i + 1] = checked((uint)subIds[i]);
            return arcs;
        }
    }

    /// <summary>Reads consecutive TLVs out of a byte range.</summary>
    internal sealed class BerReader
    {
        private readonly byte[] _data;
        private int _position;
        private readonly int _end;

        public BerReader(byte[] data, int offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > data.Length) throw new ArgumentOutOfRangeException(nameof(count));
            _data = data;
            _position = offset;
            _end = offset + count;
        }

        public bool AtEnd => _position >= _end;

        /// <summary>Reads the next TLV; returns its tag and contents and moves past it.</summary>
        public (byte Tag, int Offset, int Length) Next()
        {
            if (_position + 2 > _end) throw new FormatException("Truncated BER data.");
            byte tag = _data[_position++];
            if ((tag & 0x1F) == 0x1F) throw new FormatException("Multi-byte tags are not supported.");
            int length = _data[_position++];
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                if (count == 0 || count > 3) throw new FormatException("Unsupported BER length form.");
                if (_position + count > _end) throw new FormatException("Truncated BER length.");
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | _data[_position++];
            }
            if (length > _end - _position) throw new FormatException("BER length runs past the data.");
            int offset = _position;
            _position += length;
            return (tag, offset, length);
        }

        public ReadOnlySpan<byte> Read(byte expectedTag)
        {
            var (tag, offset, length) = Next();
            if (tag != expectedTag) throw new FormatException($"Expected tag 0x{expectedTag:X2}, found 0x{tag:X2}.");
            return new ReadOnlySpan<byte>(_data, offset, length);
        }

        public BerReader Enter(byte expectedTag)
        {
            var (tag, offset, length) = Next();
            if (tag != expectedTag) throw new FormatException($"Expected tag 0x{expectedTag:X2}, found 0x{tag:X2}.");
            return new BerReader(_data, offset, length);
        }

        public long ReadInteger() => Ber.DecodeSigned(Read((byte)SnmpType.Integer32));

        public ISnmpData ReadData()
        {
            var (tag, offset, length) = Next();
            return Ber.Decode(tag, new ReadOnlySpan<byte>(_data, offset, length));
        }
    }
}
