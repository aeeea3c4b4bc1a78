/*
 * Tests TelnetStream, mostly over ServerPeer's loopback connection. It covers stripping commands
 * from read data, doubling 0xFF on write, answers to option negotiation, the terminal type and
 * window size the ANSI terminal handler reports, and sending commands. One test talks to a real
 * telnetd instead.
 */
using System;
using System.Net;
using System.Text;
using TelnetExpect;
using Xunit;

namespace TelnetExpect.Tests
{
    public class TelnetStreamTests
    {
        /// <summary>The caller's part, as in the example: the window size.</summary>
        class AnsiTerminal : TerminalAnsiTelnetHandlerBase
        {
            protected override void GetWindowSize(out int width, out int height)
            {
                width = 80;
                height = 24;
            }
        }

        /// <summary>Needs the telnetd that .ci/run starts on 127.0.0.1:23.</summary>
        [Fact]
        public void ConnectReadsTheLoginPromptOfTheLocalTelnetd()
        {
            // The array is built before the loop, so both connections, one by host name and one by
            // IPAddress, are open at once; the using disposes each in its turn.
            foreach (TelnetStream telnet in new[] { TelnetStream.Connect("localhost"), TelnetStream.Connect(IPAddress.Loopback) }) {
                using (telnet) {
                    telnet.AddOptionHandler(new AnsiTerminal());
                    string text = "";
                    byte[] buffer = new byte[1024];
                    while (!text.Contains("login:")) {
                        int count = telnet.Read(buffer, 0, buffer.Length);
                        // A read that returns 0 means the server closed the connection before
                        // sending the prompt.
                        Assert.NotEqual(0, count);
                        text += Encoding.ASCII.GetString(buffer, 0, count);
                    }
                    Assert.True(telnet.GetLocalState(TelnetOption.TerminalType));
                }
            }
        }

        [Fact]
        public void ReadStripsCommandsAndWriteDoublesIac()
        {
            using (ServerPeer peer = new ServerPeer()) {
                Assert.Equal("a\u00FFb", peer.Send((byte)'a', 255, 255, 255, 241, (byte)'b'));
                // Offset 1 and count 2 write 0xFF 0x42, and the 0xFF goes out doubled.
                peer.Telnet.Write(new byte[] { 0x41, 0xFF, 0x42 }, 1, 2);
                Assert.Equal(new byte[] { 0xFF, 0xFF, 0x42 }, peer.Receive(3));
            }
        }

        [Fact]
        public void NegotiationRefusesWhatTheModesDenyAndAcknowledgesSwitchOff()
        {
            using (ServerPeer peer = new ServerPeer()) {
                // No mode allows option 99; the remote Echo is allowed by default.
                peer.Send(255, 253, 99, 255, 251, 99, 255, 251, 1);
                // DO 99 gets WONT (252), WILL 99 gets DONT (254), and WILL ECHO gets DO (253).
                Assert.Equal(new byte[] { 255, 252, 99, 255, 254, 99, 255, 253, 1 }, peer.Receive(9));
                Assert.True(peer.Telnet.IsRemoteEcho);

                // The server's WONT ECHO is acknowledged with DONT ECHO and turns the remote echo
                // off.
                peer.Send(255, 252, 1);
                Assert.Equal(new byte[] { 255, 254, 1 }, peer.Receive(3));
                Assert.False(peer.Telnet.IsRemoteEcho);
            }
        }

        [Fact]
        public void AnsiTerminalAnswersTerminalTypeAndWindowSize()
        {
            using (ServerPeer peer = new ServerPeer()) {
                peer.Telnet.AddOptionHandler(new AnsiTerminal());
                peer.Send(255, 253, 24);
                Assert.Equal(new byte[] { 255, 251, 24 }, peer.Receive(3));
                // SB TERMINAL-TYPE SEND (1) is answered with IS (0) followed by the text ANSI.
                peer.SendSubNegotiation(24, 1);
                Assert.Equal(new byte[] { 24, 0, (byte)'A', (byte)'N', (byte)'S', (byte)'I' }, peer.ReceiveSubNegotiation());

                peer.Send(255, 253, 31);
                Assert.Equal(new byte[] { 255, 251, 31 }, peer.Receive(3));
                // After WILL NAWS the window size follows without being asked. Width and height
                // are sent as 16-bit big-endian numbers, so 80 and 24 from GetWindowSize become 0
                // 80 0 24.
                Assert.Equal(new byte[] { 31, 0, 80, 0, 24 }, peer.ReceiveSubNegotiation());

                // An empty subnegotiation is ignored.
                Assert.Equal("", peer.Send(255, 250, 255, 240));
            }
        }

        [Fact]
        public void SendTelnetCommandRefusesNegotiationVerbs()
        {
            using (ServerPeer peer = new ServerPeer()) {
                Assert.Throws<ArgumentException>(() => peer.Telnet.SendTelnetCommand(TelnetBaseStream.Command.Will));
                peer.Telnet.SendTelnetCommand(TelnetBaseStream.Command.AYT);
                peer.Telnet.SendTelnetSubNegotiation(new byte[] { 24, 255 });
                // Will throws, while AYT goes out as IAC 246. The 255 in the subnegotiation
                // payload is doubled between IAC SB and IAC SE.
                Assert.Equal(new byte[] { 255, 246, 255, 250, 24, 255, 255, 255, 240 }, peer.Receive(9));
            }
        }

        [Fact]
        public void UtilityShowControlCharsEscapesControlCharacters()
        {
            // CR, LF and tab become backslash escapes; any other control character becomes \x
            // followed by four hex digits.
            Assert.Equal(@"a\r\n\t\x0001", TelnetBaseStream.UtilityShowControlChars("a\r\n\t\u0001"));
        }
    }
}
