// STAND-IN for a Telnet server with NTLM authentication (MS-TNAP), which this machine does not have.
// Usage: TnapServer.exe ADDRESS USER PASSWORD DOMAIN
// Listens on ADDRESS, port 23; sends DO AUTHENTICATION and SEND NTLM, answers NEGOTIATE with a
// CHALLENGE, checks the AUTHENTICATE against PASSWORD with Mono.Security's ChallengeResponse2,
// replies ACCEPT or REJECT, writes one line saying who logged in (or that the login failed), then
// echoes what it reads.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mono.Security.Protocol.Ntlm;
using TelnetExpect;

namespace TnapServer
{
    class TnapStream : TelnetBaseStream
    {
        private readonly string m_user, m_password, m_domain;
        private Type2Message m_challenge;

        public TnapStream(Stream peer, string user, string password, string domain) : base(peer)
        {
            m_user = user;
            m_password = password;
            m_domain = domain;
        }

        public void OfferNtlm()
        {
            WriteTelnetCommand(new byte[] { IAC, DO, (byte)TelnetOption.Authentication }, 0, 3);
            SendTelnetSubNegotiation(new byte[] { (byte)TelnetOption.Authentication, 1, 15, 0 }); // SEND NTLM
        }

        /// <summary>The client's WILL AUTHENTICATION needs no answer; nothing else is negotiated.</summary>
        protected override void HandleNegotiation(Command command, TelnetOption option) { }

        protected override void HandleSubNegotiation(byte[] data)
        {
            // IS, then the authentication type: NULL when the client declines, else NTLM.
            if (data.Length < 3 || data[0] != (byte)TelnetOption.Authentication || data[1] != 0)
                return;
            if (data[2] != 15) {
                WriteLine("Login failed: the client declined NTLM authentication.");
            } else if (data[4] == 0) {
                m_challenge = new Type2Message(); // a fresh random challenge
                SendReply(1, m_challenge.GetBytes());
            } else if (data[4] == 2) {
                Type3Message authenticate = new Type3Message(data.Skip(13).ToArray());
                byte[] lm, nt;
                ChallengeResponse2.Compute(m_challenge, NtlmSettings.DefaultAuthLevel, m_user, m_password, m_domain, out lm, out nt);
                bool accepted = authenticate.Username == m_user && nt.SequenceEqual(authenticate.NT);
                SendReply(accepted ? (byte)3 : (byte)4, new byte[0]);
                WriteLine(accepted ? "Logged in as " + m_domain + "\\" + m_user + "." : "Login failed: NTLM authentication rejected.");
            }
        }

        /// <summary>REPLY NTLM with the MS-TNAP header before the NTLM message.</summary>
        private void SendReply(byte command, byte[] message)
        {
            SendTelnetSubNegotiation(new byte[] { (byte)TelnetOption.Authentication, 2, 15, 0, command }
                .Concat(BitConverter.GetBytes(message.Length)).Concat(BitConverter.GetBytes(2)).Concat(message).ToArray());
        }

        private void WriteLine(string text)
        {
            byte[] line = Encoding.ASCII.GetBytes(text + "\r\n");
            Write(line, 0, line.Length);
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(args[0]), TelnetBaseStream.DefaultPort);
            listener.Start();
            while (true) {
                using (TcpClient client = listener.AcceptTcpClient())
                using (TnapStream telnet = new TnapStream(client.GetStream(), args[1], args[2], args[3])) {
                    telnet.OfferNtlm();
                    byte[] buffer = new byte[1024];
                    int count;
                    try {
                        while ((count = telnet.Read(buffer, 0, buffer.Length)) != 0)
                            telnet.Write(buffer, 0, count);
                    } catch (IOException) {
                    }
                }
            }
        }
    }
}
