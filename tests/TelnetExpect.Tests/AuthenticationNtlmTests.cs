/*
 * Tests the NTLM authentication handler with ServerPeer playing the Telnet server. It checks the
 * WILL answer to DO AUTHENTICATION, the MS-TNAP framing of the NEGOTIATE and AUTHENTICATE
 * messages, and the IS NULL reply whenever NTLM is not used.
 */
using System;
using System.Linq;
using System.Net;
using Mono.Security.Protocol.Ntlm;
using TelnetExpect;
using Xunit;

namespace TelnetExpect.Tests
{
    public class AuthenticationNtlmTests
    {
        /// <summary>
        /// Test double whose Prompt records the question and gives a fixed answer; the
        /// promptOrForce value goes to the base class unchanged.
        /// </summary>
        class Answering : AuthenticationNtlmTelnetHandler
        {
            private readonly bool m_answer;
            public string Asked;

            public Answering(bool? promptOrForce, bool answer) : base(promptOrForce)
            {
                m_answer = answer;
            }

            protected override bool Prompt(string message)
            {
                Asked = message;
                return m_answer;
            }
        }

        [Fact]
        public void NtlmAnswersSendWithNegotiateAndChallengeWithAuthenticate()
        {
            using (ServerPeer peer = new ServerPeer()) {
                Answering ntlm = new Answering(null, true);
                ntlm.Credential = new NetworkCredential("alice", "secret", "DOM");
                peer.Telnet.AddOptionHandler(ntlm);
                // IAC DO AUTHENTICATION; the handler's Init has already set the local mode, so the
                // client answers IAC WILL AUTHENTICATION.
                peer.Send(255, 253, 37);
                Assert.Equal(new byte[] { 255, 251, 37 }, peer.Receive(3));

                // SEND offers type 15 with modifier 0. With promptOrForce null the handler asks,
                // and the question names the credential as DOM\alice.
                peer.SendSubNegotiation(37, 1, 15, 0);
                Assert.Contains(@"DOM\alice", ntlm.Asked);
                byte[] negotiate = peer.ReceiveSubNegotiation();
                Assert.Equal(new byte[] { 37, 0, 15, 0, 0 }, negotiate.Take(5));
                // Bytes 5 to 8 hold the NTLM message length and bytes 9 to 12 the buffer type 2,
                // so the message starts at byte 13.
                Assert.Equal(negotiate.Length - 13, BitConverter.ToInt32(negotiate, 5));
                Assert.Equal(2, BitConverter.ToInt32(negotiate, 9));
                Assert.Equal(1, new Type1Message(negotiate.Skip(13).ToArray()).Type);

                Type2Message challenge = new Type2Message();
                byte[] type2 = challenge.GetBytes();
                peer.SendSubNegotiation(new byte[] { 37, 2, 15, 0, 1 }.Concat(BitConverter.GetBytes(type2.Length))
                    .Concat(BitConverter.GetBytes(2)).Concat(type2).ToArray());
                byte[] authenticate = peer.ReceiveSubNegotiation();
                Assert.Equal(new byte[] { 37, 0, 15, 0, 2 }, authenticate.Take(5));
                Type3Message type3 = new Type3Message(authenticate.Skip(13).ToArray());
                byte[] lm, nt;
                // The expected NT response is computed from the same challenge and credentials, so
                // equality shows the handler used both.
                ChallengeResponse2.Compute(challenge, NtlmSettings.DefaultAuthLevel, "alice", "secret", "DOM", out lm, out nt);
                Assert.Equal(nt, type3.NT);
                Assert.Equal("alice", type3.Username);
            }
        }

        [Fact]
        public void NtlmDeclinedOrNotOfferedAnswersIsNull()
        {
            // Forced off (a Prompt would say yes); asked and refused; forced on, but only type 2 offered.
            var cases = new[] {
                Tuple.Create(new Answering(false, true), (byte)15),
                Tuple.Create(new Answering(null, false), (byte)15),
                Tuple.Create(new Answering(true, true), (byte)2) };
            foreach (var c in cases) {
                using (ServerPeer peer = new ServerPeer()) {
                    peer.Telnet.AddOptionHandler(c.Item1);
                    // Only SEND is sent, with no DO before it; each case expects IS with
                    // authentication type NULL and modifier 0.
                    peer.SendSubNegotiation(37, 1, c.Item2, 0);
                    Assert.Equal(new byte[] { 37, 0, 0, 0 }, peer.ReceiveSubNegotiation());
                }
            }
        }
    }
}
