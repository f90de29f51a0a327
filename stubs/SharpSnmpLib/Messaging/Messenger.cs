// Stand-in for Lextm.SharpSnmpLib.Messaging.Messenger, the GetResponse extension, TimeoutException
// and ErrorException of the package Lextm.SharpSnmpLib (not served here): one UDP request, one reply.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>No reply came within the timeout.</summary>
    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message) { }
    }

    /// <summary>The agent replied with a non-zero error-status.</summary>
    public class ErrorException : Exception
    {
        public ErrorException(string message) : base(message) { }
    }

    public static class Messenger
    {
        private static int _requestId = Random.Shared.Next(1, 0x10000000);

        /// <summary>A fresh positive request id for each call.</summary>
        public static int NextRequestId => Interlocked.Increment(ref _requestId) & 0x7FFFFFFF;

        /// <summary>
        /// Sends a GET and returns the reply's variables (v2c exception values such as NoSuchObject
        /// come back as data). Throws TimeoutException after timeout ms without a reply and
        /// ErrorException when the reply carries an error-status.
        /// </summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            var request = new GetRequestMessage(NextRequestId, version, community, variables);
            var pdu = request.GetResponse(timeout, endpoint).Pdu();
            int status = pdu.ErrorStatus.ToInt32();
            if (status != 0)
                throw new ErrorException($"{endpoint} answered error-status {status} ({ErrorName(status)}) at index {pdu.ErrorIndex.ToInt32()}.");
            return pdu.Variables;
        }

        private static string ErrorName(int status) => status switch
        {
            1 => "tooBig",
            2 => "noSuchName",
            3 => "badValue",
            4 => "readOnly",
            5 => "genErr",
            _ => "error",
        };
    }

    public static class SnmpMessageExtensions
    {
        /// <summary>
        /// Sends the request over UDP to receiver and returns the Response with the same request id.
        /// An error-status in the reply is left for the caller to read. timeout is in ms (0 or less: no limit).
        /// </summary>
        public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver)
        {
            int requestId = request.Pdu().RequestId;
            using var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            var any = receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
            socket.Bind(new IPEndPoint(any, 0));
            socket.SendTo(request.ToBytes(), receiver);

            long deadline = Environment.TickCount64 + timeout;
            var buffer = new byte[65536];
            while (true)
            {
                if (timeout > 0)
                {
                    long remaining = deadline - Environment.TickCount64;
                    if (remaining <= 0) throw NoAnswer(receiver, timeout);
                    socket.ReceiveTimeout = (int)remaining;
                }

                EndPoint from = new IPEndPoint(any, 0);
                int received;
                try
                {
                    received = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                {
                    throw NoAnswer(receiver, timeout);
                }
                catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused)
                {
                    continue; // ICMP port unreachable (Windows reports it): still no answer, keep waiting
                }

                SnmpMessage reply;
                try
                {
                    reply = SnmpMessage.Parse(buffer, 0, received);
                }
                catch (FormatException)
                {
                    continue; // not an SNMP message of ours
                }
                if (reply.Pdu().TypeCode == SnmpType.ResponsePdu && reply.Pdu().RequestId == requestId)
                    return reply;
            }
        }

        private static TimeoutException NoAnswer(IPEndPoint receiver, int timeout) =>
            new TimeoutException($"No SNMP answer from {receiver} within {timeout} ms.");
    }
}
