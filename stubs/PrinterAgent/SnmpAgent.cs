// Stand-in for a network printer's SNMP agent: answers GET / GETNEXT / GETBULK (v1 and v2c,
// community "public") on UDP from a table of "OID TYPE VALUE" lines. Usable in-process from tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace PrinterAgent
{
    /// <summary>
    /// Serves a table of SNMP rows parsed once into an array sorted by OID, with duplicate OIDs
    /// rejected. Start binds a UDP socket, port 0 becoming the bound port, and a background thread
    /// passes each datagram through Answer and sends back any reply. GET and GETNEXT look rows up
    /// by binary search. A v1 miss gives noSuchName with a 1-based index, and a v2c miss gives
    /// NoSuchObject or EndOfMibView per variable. GETBULK steps cursors row by row, and a bulk
    /// reply that is too large is halved until it fits one datagram. Stop disposes the socket,
    /// which ends the receive loop, then waits up to five seconds for the thread.
    /// </summary>
    public sealed class SnmpAgent : IDisposable
    {
        public const int DefaultPort = 161;
        public const string Community = "public";
        private const int NoSuchName = 2;
        private const int MaxDatagram = 65000;

        private readonly Variable[] _table; // sorted by OID, numeric order
        private Socket? _socket;
        private Thread? _loop;

        /// <summary>Agent on address:port serving the table file at tablePath.</summary>
        public SnmpAgent(IPAddress address, string tablePath, int port = DefaultPort)
            : this(address, File.ReadAllLines(tablePath), port) { }

        /// <summary>Agent on address:port serving the given table lines.</summary>
        public SnmpAgent(IPAddress address, IEnumerable<string> tableLines, int port = DefaultPort)
        {
            Address = address;
            Port = port;
            _table = ParseTable(tableLines);
        }

        public IPAddress Address { get; }

        /// <summary>The UDP port (the bound one once started, if 0 was asked).</summary>
        public int Port { get; private set; }

        /// <summary>The table, sorted by OID.</summary>
        public IReadOnlyList<Variable> Table => _table;

        /// <summary>Optional trace of each request answered or dropped.</summary>
        public Action<string>? Log { get; set; }

        public void Start()
        {
            if (_socket != null) throw new InvalidOperationException("Already started.");
            var socket = new Socket(Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(Address, Port));
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            Port = ((IPEndPoint)socket.LocalEndPoint!).Port;
            _socket = socket;
            // A thread of its own, so that callers blocking pool threads on SNMP requests (the
            // SharpSnmpLib calls are synchronous) cannot starve the agent that should answer them.
            _loop = new Thread(() => Serve(socket)) { IsBackground = true, Name = "PrinterAgent " + Address };
            _loop.Start();
        }

        public void Stop()
        {
            if (_socket == null) return;
            _socket.Dispose();
            _loop!.Join(TimeSpan.FromSeconds(5));
            _socket = null;
            _loop = null;
        }

        public void Dispose() => Stop();

        private void Serve(Socket socket)
        {
            var buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(Address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int count;
                try
                {
                    count = socket.ReceiveFrom(buffer, ref from);
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused)
                {
                    continue;
                }
                catch (SocketException) { return; }

                byte[]? reply = Answer(buffer, count, from);
                if (reply == null) continue;
                try
                {
                    socket.SendTo(reply, from);
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException e)
                {
                    Log?.Invoke($"send to {from} failed: {e.SocketErrorCode}");
                }
            }
        }

        /// <summary>The encoded response to one datagram, or null when it gets no answer.</summary>
        private byte[]? Answer(byte[] buffer, int count, EndPoint from)
        {
            SnmpMessage request;
            try
            {
                request = SnmpMessage.Parse(buffer, 0, count);
            }
            catch (FormatException e)
            {
                Log?.Invoke($"{from}: dropped undecodable datagram ({e.Message})");
                return null;
            }

            var pdu = request.Pdu();
            if (request.Community.ToString() != Community)
            {
                Log?.Invoke($"{from}: dropped, community '{request.Community}'");
                return null;
            }

            bool v1 = request.Version == VersionCode.V1;
            int errorStatus = 0, errorIndex = 0;
            var results = new List<Variable>();
            switch (pdu.TypeCode)
            {
                case SnmpType.GetRequestPdu:
                case SnmpType.GetNextRequestPdu:
                    bool next = pdu.TypeCode == SnmpType.GetNextRequestPdu;
                    for (int i = 0; i < pdu.Variables.Count; i++)
                    {
                        var id = pdu.Variables[i].Id;
                        Variable? found = next ? FindNext(id, v1) : Find(id, v1);
                        if (found != null)
                        {
                            results.Add(found);
                        }
                        else if (v1)
                        {
                            errorStatus = NoSuchName;
                            errorIndex = i + 1;
                            break;
                        }
                        else
                        {
                            results.Add(new Variable(id, next ? new EndOfMibView() : new NoSuchObject()));
                        }
                    }
                    break;

                case SnmpType.GetBulkRequestPdu when !v1:
                    results = Bulk(pdu.Variables, pdu.ErrorStatus.ToInt32(), pdu.ErrorIndex.ToInt32());
                    break;

                // A SET request gets no response in this stub, whereas an RFC 3416 agent answers a
                // SET on data it cannot write with an error such as notWritable.
                default:
                    Log?.Invoke($"{from}: dropped, PDU {pdu.TypeCode} in {request.Version}");
                    return null;
            }

            // v1 errors echo the request's variables.
            IList<Variable> variables = errorStatus != 0 ? pdu.Variables : results;
            Log?.Invoke($"{from}: {request.Version} {pdu.TypeCode} {string.Join(", ", pdu.Variables.Select(v => v.Id.ToString()))}"
                + (errorStatus != 0 ? $" -> error-status {errorStatus} index {errorIndex}" : $" -> {variables.Count} variable(s)"));

            while (true)
            {
                var bytes = Encode(request, pdu.RequestId, errorStatus, errorIndex, variables);
                if (bytes.Length <= MaxDatagram || pdu.TypeCode != SnmpType.GetBulkRequestPdu || results.Count <= 1) return bytes;
                // GETBULK may answer fewer variables to fit one datagram.
                results = results.GetRange(0, results.Count / 2);
                variables = results;
            }
        }

        private static byte[] Encode(SnmpMessage request, int requestId, int errorStatus, int errorIndex, IList<Variable> variables) =>
            new SnmpMessage(request.Version, request.Community,
                new SnmpPdu(SnmpType.ResponsePdu, requestId, errorStatus, errorIndex, variables)).ToBytes();

        /// <summary>RFC 3416 GETBULK: non-repeaters get one GETNEXT each, the rest up to maxRepetitions rows.</summary>
        private List<Variable> Bulk(IList<Variable> requested, int nonRepeaters, int maxRepetitions)
        {
            var results = new List<Variable>();
            int n = Math.Clamp(nonRepeaters, 0, requested.Count);
            for (int i = 0; i < n; i++)
                results.Add(FindNext(requested[i].Id, false) ?? new Variable(requested[i].Id, new EndOfMibView()));

            var cursors = new List<ObjectIdentifier>();
            for (int i = n; i < requested.Count; i++) cursors.Add(requested[i].Id);
            int rows = Math.Min(Math.Max(maxRepetitions, 0), _table.Length + 1);
            for (int row = 0; row < rows && cursors.Count > 0; row++)
            {
                bool allEnded = true;
                for (int c = 0; c < cursors.Count; c++)
                {
                    var found = FindNext(cursors[c], false);
                    if (found != null)
                    {
                        allEnded = false;
                        cursors[c] = found.Id;
                        results.Add(found);
                    }
                    else
                    {
                        results.Add(new Variable(cursors[c], new EndOfMibView()));
                    }
                }
                if (allEnded) break;
            }
            return results;
        }

        private Variable? Find(ObjectIdentifier id, bool v1)
        {
            int at = Array.BinarySearch(_table, new Variable(id), ById);
            return at >= 0 && Visible(_table[at], v1) ? _table[at] : null;
        }

        private Variable? FindNext(ObjectIdentifier id, bool v1)
        {
            int at = Array.BinarySearch(_table, new Variable(id), ById);
            for (int i = at >= 0 ? at + 1 : ~at; i < _table.Length; i++)
            {
                if (Visible(_table[i], v1)) return _table[i];
            }
            return null;
        }

        // v1 cannot carry Counter64 (RFC 3584): such rows do not exist for v1 requests.
        private static bool Visible(Variable row, bool v1) => !(v1 && row.Data is Counter64);

        private static readonly IComparer<Variable> ById = Comparer<Variable>.Create((a, b) => a.Id.CompareTo(b.Id));

        /// <summary>
        /// Lines "OID TYPE VALUE"; VALUE is the rest of the line, and a value wrapped in double
        /// quotes loses the quotes. Blank lines and lines starting with '#' are skipped.
        /// </summary>
        public static Variable[] ParseTable(IEnumerable<string> lines)
        {
            var rows = new List<Variable>();
            var seen = new HashSet<ObjectIdentifier>();
            int number = 0;
            foreach (string rawLine in lines)
            {
                number++;
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                try
                {
                    string[] head = line.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (head.Length < 2) throw new FormatException("expected OID TYPE VALUE");
                    var id = new ObjectIdentifier(head[0]);
                    string value = head.Length == 3 ? head[2].Trim() : string.Empty;
                    if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
                    if (!seen.Add(id)) throw new FormatException($"OID {id} appears twice");
                    rows.Add(new Variable(id, ParseValue(head[1], value)));
                }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
                {
                    throw new FormatException($"Table line {number}: {e.Message}: {rawLine}", e);
                }
            }
            rows.Sort(ById);
            return rows.ToArray();
        }

        private static ISnmpData ParseValue(string type, string value)
        {
            var c = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "Integer32": return new Integer32(int.Parse(value, NumberStyles.AllowLeadingSign, c));
                case "OctetString": return new OctetString(value);
                case "ObjectIdentifier": return new ObjectIdentifier(value);
                case "Counter32": return new Counter32(uint.Parse(value, NumberStyles.None, c));
                case "Gauge32": return new Gauge32(uint.Parse(value, NumberStyles.None, c));
                case "TimeTicks": return new TimeTicks(uint.Parse(value, NumberStyles.None, c));
                case "Counter64": return new Counter64(ulong.Parse(value, NumberStyles.None, c));
                case "IPAddress": return new IP(IPAddress.Parse(value));
                default: throw new FormatException($"unknown type '{type}'");
            }
        }
    }
}
