// Stand-in for the SNMP data types of the package Lextm.SharpSnmpLib (not served here):
// the BER-tagged values a variable binding can carry.
using System;
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>BER tags of the SNMP values and PDUs.</summary>
    public enum SnmpType : byte
    {
        /// <summary>
        /// This stub lists only some tags; the library's SnmpType has more members, among them
        /// SetRequestPdu, InformRequestPdu and Opaque.
        /// </summary>
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        ResponsePdu = 0xA2,
        GetBulkRequestPdu = 0xA5,
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;

        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text)) { }

        public OctetString(byte[] raw)
        {
            _raw = (byte[])raw.Clone();
        }

        public SnmpType TypeCode => SnmpType.OctetString;

        internal byte[] Raw => _raw;

        /// <summary>The bytes as upper-case hex pairs without separators, for non-printable values.</summary>
        public string ToHexString() => Convert.ToHexString(_raw);

        public override string ToString() => Encoding.UTF8.GetString(_raw);
    }

    public sealed class ObjectIdentifier : ISnmpData, IEquatable<ObjectIdentifier>, IComparable<ObjectIdentifier>
    {
        private readonly uint[] _arcs;
        private readonly string _text;

        /// <summary>Dotted form, e.g. "1.3.6.1.2.1.1.1.0" (a leading dot is allowed).</summary>
        public ObjectIdentifier(string dotted) : this(Parse(dotted)) { }

        public ObjectIdentifier(uint[] arcs)
        {
            if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
                throw new ArgumentException("An object identifier needs at least two arcs, the first 0, 1 or 2.", nameof(arcs));
            _arcs = (uint[])arcs.Clone();
            _text = string.Join(".", _arcs);
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;

        public uint[] ToNumerical() => (uint[])_arcs.Clone();

        public override string ToString() => _text;

        public bool Equals(ObjectIdentifier? other) => other is not null && _arcs.AsSpan().SequenceEqual(other._arcs);

        public override bool Equals(object? obj) => Equals(obj as ObjectIdentifier);

        public override int GetHashCode() => _text.GetHashCode(StringComparison.Ordinal);

        /// <summary>Numeric order, arc by arc (a prefix sorts first): the order GETNEXT walks.</summary>
        public int CompareTo(ObjectIdentifier? other)
        {
            if (other is null) return 1;
            return _arcs.AsSpan().SequenceCompareTo(other._arcs);
        }

        public static bool operator ==(ObjectIdentifier? left, ObjectIdentifier? right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(ObjectIdentifier? left, ObjectIdentifier? right) => !(left == right);

        private static uint[] Parse(string dotted)
        {
            if (dotted is null) throw new ArgumentNullException(nameof(dotted));
            var parts = dotted.Trim().TrimStart('.').Split('.');
            var arcs = new uint[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!uint.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out arcs[i]))
                    throw new ArgumentException($"Not a dotted object identifier: '{dotted}'.", nameof(dotted));
            }
            return arcs;
        }
    }

    public sealed class Integer32 : ISnmpData
    {
        private readonly int _value;
        public Integer32(int value) { _value = value; }
        public SnmpType TypeCode => SnmpType.Integer32;
        public int ToInt32() => _value;
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class Counter32 : ISnmpData
    {
        private readonly uint _value;
        public Counter32(uint value) { _value = value; }
        public SnmpType TypeCode => SnmpType.Counter32;
        public uint ToUInt32() => _value;
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class Gauge32 : ISnmpData
    {
        private readonly uint _value;
        public Gauge32(uint value) { _value = value; }
        public SnmpType TypeCode => SnmpType.Gauge32;
        public uint ToUInt32() => _value;
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Hundredths of a second.</summary>
    public sealed class TimeTicks : ISnmpData
    {
        private readonly uint _value;
        public TimeTicks(uint value) { _value = value; }
        public SnmpType TypeCode => SnmpType.TimeTicks;
        public uint ToUInt32() => _value;
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class Counter64 : ISnmpData
    {
        private readonly ulong _value;
        public Counter64(ulong value) { _value = value; }
        public SnmpType TypeCode => SnmpType.Counter64;
        public ulong ToUInt64() => _value;
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>An IPv4 address value (SNMP IpAddress).</summary>
    public sealed class IP : ISnmpData
    {
        private readonly IPAddress _address;

        public IP(IPAddress address)
        {
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new ArgumentException("SNMP IpAddress values are IPv4.", nameof(address));
            _address = address;
        }

        public SnmpType TypeCode => SnmpType.IPAddress;
        public IPAddress ToIPAddress() => _address;
        public override string ToString() => _address.ToString();
    }

    public sealed class Null : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.Null;
        public override string ToString() => "Null";
    }

    /// <summary>v2c exception value: the agent has no such object.</summary>
    public sealed class NoSuchObject : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchObject;
        public override string ToString() => "NoSuchObject";
    }

    /// <summary>v2c exception value: the object exists but not this instance.</summary>
    public sealed class NoSuchInstance : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.NoSuchInstance;
        public override string ToString() => "NoSuchInstance";
    }

    /// <summary>v2c exception value: GETNEXT/GETBULK went past the last object.</summary>
    public sealed class EndOfMibView : ISnmpData
    {
        public SnmpType TypeCode => SnmpType.EndOfMibView;
        public override string ToString() => "EndOfMibView";
    }

    /// <summary>A variable binding: an object identifier and its value.</summary>
    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Null()) { }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }

        public override string ToString() => $"{Id} = {Data.TypeCode}: {Data}";
    }
}
