// Stand-in for the message and PDU types of Lextm.SharpSnmpLib.Messaging (package not served here):
// SNMP v1/v2c messages as BER bytes, SEQUENCE { version, community, PDU }.
using System;
using System.Collections.Generic;

namespace Lextm.SharpSnmpLib.Messaging
{
    public interface ISnmpPdu
    {
        SnmpType TypeCode { get; }
        int RequestId { get; }
        /// <summary>error-status; in a GETBULK request this slot holds non-repeaters.</summary>
        Integer32 ErrorStatus { get; }
        /// <summary>error-index (1-based); in a GETBULK request this slot holds max-repetitions.</summary>
        Integer32 ErrorIndex { get; }
        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        VersionCode Version { get; }
        OctetString Community { get; }
        ISnmpPdu Pdu();
        byte[] ToBytes();
    }

    public sealed class SnmpPdu : ISnmpPdu
    {
        public SnmpPdu(SnmpType typeCode, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
        {
            TypeCode = typeCode;
            RequestId = requestId;
            ErrorStatus = new Integer32(errorStatus);
            ErrorIndex = new Integer32(errorIndex);
            Variables = variables ?? throw new ArgumentNullException(nameof(variables));
        }

        public SnmpType TypeCode { get; }
        public int RequestId { get; }
        public Integer32 ErrorStatus { get; }
        public Integer32 ErrorIndex { get; }
        public IList<Variable> Variables { get; }
    }

    /// <summary>Any v1/v2c message; Parse reads one from a datagram, ToBytes writes it.</summary>
    public class SnmpMessage : ISnmpMessage
    {
        private readonly ISnmpPdu _pdu;

        public SnmpMessage(VersionCode version, OctetString community, ISnmpPdu pdu)
        {
            Version = version;
            Community = community ?? throw new ArgumentNullException(nameof(community));
            _pdu = pdu ?? throw new ArgumentNullException(nameof(pdu));
        }

        public VersionCode Version { get; }
        public OctetString Community { get; }
        public ISnmpPdu Pdu() => _pdu;

        public byte[] ToBytes()
        {
            var bindings = new List<byte[]>();
            foreach (var v in _pdu.Variables)
                bindings.Add(Ber.Tlv(Ber.Sequence, Ber.Encode(v.Id), Ber.Encode(v.Data)));

            byte[] pdu = Ber.Tlv((byte)_pdu.TypeCode,
                Ber.Integer(_pdu.RequestId),
                Ber.Integer(_pdu.ErrorStatus.ToInt32()),
                Ber.Integer(_pdu.ErrorIndex.ToInt32()),
                Ber.Tlv(Ber.Sequence, bindings.ToArray()));
            return Ber.Tlv(Ber.Sequence, Ber.Integer((int)Version), Ber.Encode(Community), pdu);
        }

        /// <summary>Decodes a v1/v2c message; throws FormatException on anything else.</summary>
        public static SnmpMessage Parse(byte[] buffer, int offset, int count)
        {
            try
            {
                var message = new BerReader(buffer, offset, count).Enter(Ber.Sequence);
                long version = message.ReadInteger();
                // Only v1 and v2c messages are read in this stub; the library also handles SNMP v3
                // messages.
                if (version != (long)VersionCode.V1 && version != (long)VersionCode.V2)
                    throw new FormatException($"Unsupported SNMP version {version}.");
                var community = new OctetString(message.Read((byte)SnmpType.OctetString).ToArray());

                var (tag, pduOffset, pduLength) = message.Next();
                var pdu = new BerReader(buffer, pduOffset, pduLength);
                int requestId = checked((int)pdu.ReadInteger());
                int errorStatus = checked((int)pdu.ReadInteger());
                int errorIndex = checked((int)pdu.ReadInteger());
                var variables = new List<Variable>();
                var list = pdu.Enter(Ber.Sequence);
                while (!list.AtEnd)
                {
                    var binding = list.Enter(Ber.Sequence);
                    var id = (ObjectIdentifier)Ber.Decode((byte)SnmpType.ObjectIdentifier, binding.Read((byte)SnmpType.ObjectIdentifier));
                    variables.Add(new Variable(id, binding.ReadData()));
                }

                return new SnmpMessage((VersionCode)version, community,
                    new SnmpPdu((SnmpType)tag, requestId, errorStatus, errorIndex, variables));
            }
            catch (Exception e) when (e is ArgumentException or OverflowException)
            {
                throw new FormatException("Malformed SNMP message: " + e.Message, e);
            }
        }
    }

    public sealed class GetRequestMessage : SnmpMessage
    {
        public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables)) { }
    }

    public sealed class GetNextRequestMessage : SnmpMessage
    {
        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : base(version, community, new SnmpPdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables)) { }
    }

    /// <summary>GETBULK exists in v2c only.</summary>
    public sealed class GetBulkRequestMessage : SnmpMessage
    {
        public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
            : base(RequireV2(version), community, new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables)) { }

        private static VersionCode RequireV2(VersionCode version) =>
            version == VersionCode.V2 ? version : throw new ArgumentException("GETBULK needs SNMP v2c.", nameof(version));
    }
}
