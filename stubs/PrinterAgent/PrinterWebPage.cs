// Stand-in for a network printer's web page: answers each HTTP request on TCP port 80 of the agent's
// address with one plain HTML page naming the printer (sysName, model and serial from the table),
// so that the desktop app's register-info job can load it before its SNMP walk.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lextm.SharpSnmpLib;

namespace PrinterAgent
{
    public sealed class PrinterWebPage : IDisposable
    {
        public const int Port = 80;
        private const string SysName = "1.3.6.1.2.1.1.5.0";
        private const string Model = "1.3.6.1.2.1.25.3.2.1.3.1";
        private const string Serial = "1.3.6.1.2.1.43.5.1.1.17.1";

        private readonly byte[] _page;
        private TcpListener? _listener;
        private Thread? _loop;

        /// <summary>The page of the agent's printer, on the agent's address.</summary>
        public PrinterWebPage(SnmpAgent agent)
        {
            Address = agent.Address;
            string Value(string oid) => WebUtility.HtmlEncode(agent.Table.FirstOrDefault(v => v.Id.ToString() == oid)?.Data.ToString() ?? "");
            _page = Encoding.UTF8.GetBytes(
                $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{Value(SysName)}</title></head>\n<body>\n" +
                $"<h1>{Value(Model)}</h1>\n<p>Node name: {Value(SysName)}</p>\n<p>Serial no.: {Value(Serial)}</p>\n</body></html>\n");
        }

        public IPAddress Address { get; }

        public Action<string>? Log { get; set; }

        public void Start()
        {
            if (_listener != null) throw new InvalidOperationException("Already started.");
            var listener = new TcpListener(Address, Port);
            listener.Start();
            _listener = listener;
            _loop = new Thread(() => Serve(listener)) { IsBackground = true, Name = "PrinterWebPage " + Address };
            _loop.Start();
        }

        public void Stop()
        {
            if (_listener == null) return;
            _listener.Stop();
            _loop!.Join(TimeSpan.FromSeconds(5));
            _listener = null;
            _loop = null;
        }

        public void Dispose() => Stop();

        private void Serve(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { return; }

                using (client)
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (IOException e)
                    {
                        Log?.Invoke($"HTTP {client.Client.RemoteEndPoint}: {e.Message}");
                    }
                }
            }
        }

        /// <summary>Reads the request head and answers with the page, whatever was asked.</summary>
        private void Answer(NetworkStream stream)
        {
            stream.ReadTimeout = 5000;
            var reader = new StreamReader(stream, Encoding.ASCII);
            string requestLine = reader.ReadLine() ?? string.Empty;
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }

            stream.Write(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {_page.Length}\r\nConnection: close\r\n\r\n"));
            stream.Write(_page);
            Log?.Invoke($"HTTP {requestLine}");
        }
    }
}
