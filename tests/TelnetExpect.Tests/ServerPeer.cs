using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TelnetExpect;
using Xunit;

namespace TelnetExpect.Tests
{
    /// <summary>
    /// A TelnetStream over a loopback TCP connection whose other end the test plays as the server.
    /// </summary>
    sealed class ServerPeer : IDisposable
    {
        public readonly TelnetStream Telnet;
        private readonly NetworkStream m_server;

        public ServerPeer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            m_server = listener.AcceptTcpClient().GetStream();
            m_server.ReadTimeout = 5000;
            listener.Stop();
            Telnet = new TelnetStream(client.GetStream());
        }

        /// <summary>
        /// Sends the octets and a final 'x', reads the client until the 'x' arrives and returns
        /// the data read before it, one char an octet.
        /// </summary>
        public string Send(params byte[] octets)
        {
            m_server.Write(octets, 0, octets.Length);
            m_server.WriteByte((byte)'x');
            string data = "";
            byte[] buffer = new byte[256];
            while (!data.EndsWith("x")) {
                int count = Telnet.Read(buffer, 0, buffer.Length);
                data += Encoding.GetEncoding(28591).GetString(buffer, 0, count);
            }
            return data.Substring(0, data.Length - 1);
        }

        /// <summary>Sends IAC SB payload IAC SE with 0xFF doubled, as <see cref="Send"/>.</summary>
        public string SendSubNegotiation(params byte[] payload)
        {
            List<byte> frame = new List<byte> { 255, 250 };
            foreach (byte b in payload) {
                if (b == 255)
                    frame.Add(b);
                frame.Add(b);
            }
            frame.AddRange(new byte[] { 255, 240 });
            return Send(frame.ToArray());
        }

        /// <summary>Reads exactly count octets that the client sent.</summary>
        public byte[] Receive(int count)
        {
            byte[] buffer = new byte[count];
            for (int got = 0; got != count; ) {
                int n = m_server.Read(buffer, got, count - got);
                if (n == 0)
                    throw new EndOfStreamException();
                got += n;
            }
            return buffer;
        }

        /// <summary>Reads one IAC SB ... IAC SE that the client sent; returns its payload, 0xFF undoubled.</summary>
        public byte[] ReceiveSubNegotiation()
        {
            Assert.Equal(new byte[] { 255, 250 }, Receive(2));
            List<byte> payload = new List<byte>();
            while (true) {
                byte b = Receive(1)[0];
                if (b == 255 && Receive(1)[0] == 240)
                    return payload.ToArray();
                payload.Add(b);
            }
        }

        public void Dispose()
        {
            Telnet.Dispose();
            m_server.Dispose();
        }
    }
}
