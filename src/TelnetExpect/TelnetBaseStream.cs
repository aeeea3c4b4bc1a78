using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Globalization;

namespace TelnetExpect
{
    /// <summary>
    /// A basic Telnet Stream, implementing the Telnet protocol at the IAC and SubNegotiation level.
    /// </summary>
    /// <remarks>Further logic for the particular options can be provided by implementors of <see cref="TelnetOptionHandler"/>.</remarks>
    public class TelnetBaseStream : Stream
    {
        public enum Command : byte
        {
            /// <summary>End of Subnegotiation Parameters</summary>
            SE    = 240, // End of subnegotiation parameters (end options block).
            /// <summary>No Operation</summary>
            NOP   = 241, // NOP
            /// <summary>Data Mark</summary>
            DM    = 242, // Data Mark ("SYNC" function)
            /// <summary>Break</summary>
            BRK   = 243, // (NVT character BRK)
            /// <summary>Interrupt Process</summary>
            IP    = 244, // Interrupt Process
            /// <summary>Abort Output</summary>
            AO    = 245, // Abort output
            /// <summary>Are you there?</summary>
            AYT   = 246, // Are you there?
            /// <summary>Erase Character</summary>
            EC    = 247, // Erase character
            /// <summary>Erase Line</summary>
            EL    = 248, // Erase line
            /// <summary>Go Ahead</summary>
            GA    = 249, // Go Ahead, do not transmit
            /// <summary>Begin Subnegotiation</summary>
            SB    = 250, // subnegotiation of the indicated option follows.
            /// <summary>Do</summary>
            Do    = 253, // Request or confirm that the Remote should perform the option.
            /// <summary>Don't</summary>
            Dont  = 254, // Demand Remote stop performing the option, or confirms that option is no longer expected.

            /// <summary>Will</summary>
            Will  = 251, // Indicate willingness to provide this option, or confirm that this end has begun to provide it.
            /// <summary>Refuse to perform an option</summary>
            Wont  = 252 // Refuse to perform an option
        }


        /// <summary>
        /// Position of the Read parser inside the Telnet command grammar; it persists across Read
        /// calls, so a command split between two peer reads is resumed.
        /// </summary>
        private enum State
        {
            Normal = 0,
            SeenIac,
            SeenIacVerb,
            InSubNegotiation,
            InSubNegotiation_SeenIac
        }

        protected const byte SE = 240; // (subnegotiation end)
        protected const byte SB = 250; // (beginning of subnegotiation)

        protected const byte WILL = 251; // I will/willn't use option
        protected const byte WONT = 252; // I won't use option.
        protected const byte DO = 253; // please you use option
        protected const byte DONT = 254; // you are not allowed to use option
        protected const byte IAC = 255; // Interpret as command

        private readonly Stream m_peer;

        private State m_state;
        private byte m_verb;

        private List<byte> m_subNeg;

        private bool m_readBroken = false;

        private byte[] m_answers;
        private int m_answersLen;

        /// <summary>Should the Peer stream be closed when this instance is Dispose()ed.</summary>
        private bool m_ownsStream = true;

        /// <summary>
        /// Standard port number for the Telnet service.
        /// </summary>
        public const int DefaultPort = 23;

        /// <summary>
        /// Creates an instance of a Telnet Stream.
        /// </summary>
        /// <param name="peer">The stream to use as communication channel.</param>
        public TelnetBaseStream(Stream peer)
        {
            if (peer == null)
                throw new ArgumentNullException("peer");

            if (!peer.CanRead || !peer.CanWrite)
                throw new ArgumentException("Stream must be connected.");

            m_peer = peer;
        }

        /// <summary>Releases all resources used by this TelnetBaseStream.</summary>
        protected override void Dispose(bool disposing)
        {
            try {                
                if (m_ownsStream)
                    m_peer.Close();
            } finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>Expose whether the Telnet option command-negotiation is currently neutral, and not part-way through a negotiation or processing subnegotiation.</summary>
        public bool IsAtNormalState {
            get {
                return m_state == State.Normal;
            }
        }

        /// <summary>
        /// Write DATA to the connection.
        /// </summary>
        /// <param name="buffer">The buffer with the data to transmit, must not include Telnet-level IAC commands except those already escaped (not checked).</param>
        /// <param name="offset">Array index to first octet of data to transmit.</param>
        /// <param name="count">Number of octets to transmit.</param>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">If <paramref name="offset"/> or <paramref name="count"/> are impossible values, e.g. negative.</exception>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Fast path: with no 0xFF octet present the caller's buffer goes straight to the peer
            // without copying.
            if (-1 == Array.IndexOf(buffer, IAC, offset, count)) {
                m_peer. Write(buffer, offset, count);
            } else {
                byte[] b = Escape255s(buffer, offset, count);
                m_peer. Write(b, 0, b.Length);
            }
        }
        
        /// <summary>
        /// Doubles every 0xFF octet so the peer reads it as data, not IAC. Example: { 0x41, 0xFF }
        /// becomes { 0x41, 0xFF, 0xFF }. May return the caller's own array when it needs no
        /// escaping and spans the whole array.
        /// </summary>
        private static byte[] Escape255s(byte[] buffer, int offset, int count)
        {
            if (-1 == Array.IndexOf(buffer, IAC, offset, count)) {
                if (offset != 0 || count != buffer.Length) {
                    byte[] ret = new byte[count];
                    Array.Copy(buffer, offset, ret, 0, count);
                    return ret;
                }

                return buffer;
            }

            // The extra 100 is room for doubled octets before the list has to grow.
            var lst = new List<byte>(count + 100);
            for (int i = 0; i != count; ++i) {
                byte b = buffer[offset + i];
                if (b == IAC) {
                    lst.Add(IAC);
                }
                lst.Add(b);
            }

            return lst.ToArray();
        }

        protected void WriteTelnetCommand(byte[] buffer, int offset, int count)
        {
            TraceWriteLine("Sending answers: ", buffer, offset, count);

            m_peer.Write(buffer, offset, count);
        }

        /// <summary>
        /// Sends a Telnet 2-octet command to the Peer.
        /// </summary>
        /// <param name="command">The command number, excluding the IAC.</param>
        /// <exception cref="ArgumentException">If an <see cref="IsNegotiationCommand"/> is passed.</exception>
        public void SendTelnetCommand(Command command)
        {
            // Negotiation verbs, SB, SE and IAC itself would desynchronise the peer's parser if
            // sent bare, so only the simple two-octet commands are accepted here.
            if ((command == Command.Do) || (command == Command.Dont) || (command == Command.Will) || (command == Command.Wont) || (command == (Command) IAC) || (command == Command.SB) || (command == Command.SE))
                throw new ArgumentException("Sending a negotiation command value is not allowed.", "command");

            TraceWriteLine("Caller sending Telnet command: {0}", command);

            byte[] msg = new byte[] { IAC, (byte) command };
            m_peer.Write(msg, 0, msg.Length);
        }

        /// <summary>
        /// Frames the payload as IAC SB payload IAC SE; the first payload octet is expected to be
        /// the option code.
        /// </summary>
        public void SendTelnetSubNegotiation(byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (buffer.Length == 0)
                throw new ArgumentException("buffer should not be zero length.", "buffer");

            byte[] esc = Escape255s(buffer, 0, buffer.Length);

            // Four extra octets for the IAC SB prefix and IAC SE suffix around the escaped
            // payload.
            byte[] ret = new byte[esc.Length + 4];

            int i = 0;
            ret[i++] = IAC;
            ret[i++] = SB;
            esc. CopyTo(ret, i);
            i += esc.Length;
            ret[i++] = IAC;
            ret[i++] = SE;

            WriteTelnetCommand(ret, 0, ret.Length);
        }

        /// <summary>
        /// Read AVAILABLE data from the instance.
        /// </summary>
        /// <param name="buffer">The buffer in which to place the data that is read.</param>
        /// <param name="offset">The index into <paramref name="buffer"/> from where to start writing data into the array.</param>
        /// <param name="count">Maximum number of octets to place into the <paramref name="buffer"/> at the <paramref name="offset"/>.</param>
        /// <returns>Number of octets actually placed into <paramref name="buffer"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is null</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> or <paramref name="count"/> are impossible values such as negative.</exception>
        /// <exception cref="NotImplementedException">If a Telnet negotiation was a type not implemented.  After this exception, further read calls throw the original exception.</exception>
        /// <remarks>Telnet commands are "un-escaped" in this routine, but not otherwise parsed, unlike with <see cref="Write"/>.
        /// This method skips and processes Telnet commands, and can require that an additional read is made before data becomes available.</remarks>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_readBroken)
                throw new NotImplementedException("A previous read failed due to NotImplementedException.");

            // Answers collected while parsing this one batch are flushed at the end of the call,
            // so the buffer starts empty each time.
            m_answersLen = 0;

            int rd = m_peer.Read(buffer, offset, count);
            // Count of octets consumed as protocol so far; surviving data octets are shifted left
            // by this amount, compacting data in place inside the caller's buffer.
            int unq = 0;

            for (int i = 0; i != rd; ++i) {
                byte c = buffer[offset + i];

                bool anyData;
                if (m_state == State.Normal) {
                    if (c == IAC) {
                        m_state = State.SeenIac;
                        anyData = false;
                    } else {
                        anyData = true;
                    }
                } else if (m_state == State.SeenIac) {
                    if( (c == DO)||(c == DONT)||(c == WILL)||(c == WONT)) {
                        m_state = State.SeenIacVerb;
                        m_verb = c;
                        anyData = false;
                    } else if( c == IAC) {
                        m_state = State.Normal;
                        // IAC IAC is an escaped 0xFF data octet; it is kept and counted as data.
                        anyData = true; // Escaped 255-value data; NOT a Telnet command.
                    } else if( c == SB) {
                        m_state = State.InSubNegotiation;
                        m_subNeg = new List<byte>();
                        anyData = false;
                    } else {
                        m_state = State.Normal;
                        anyData = false;
                        // Any other octet after IAC is a simple command such as NOP or AYT and
                        // carries no data.
                        DoHandleCommand(c);
                    }
                } else if(m_state == State.SeenIacVerb) {
                    m_state = State.Normal;
                    anyData = false;
                    DoHandleNegotiation(m_verb, c);
                } else if(m_state == State.InSubNegotiation) {
                    if( c == IAC) {
                        m_state = State.InSubNegotiation_SeenIac;
                        anyData = false;
                    } else {
                        m_subNeg.Add(c);
                        anyData = false;
                    }
                } else {
                    // Inside a subnegotiation only IAC SE (end) and IAC IAC (literal 0xFF) are
                    // accepted after an IAC.
                    if( c == SE) {
                        m_state = State.Normal;
                        anyData = false;
                        DoHandleSubNegotiation(m_subNeg.ToArray());
                        m_subNeg = null;
                    } else if( c == IAC) {
                        m_state = State.InSubNegotiation;
                        anyData = false;
                        m_subNeg.Add(c);
                    } else {
                        // Marks the stream broken, so every later Read throws too, because the
                        // parser position is no longer known.
                        throw NotImplementedException("IAC in SubNegotiation content but not for SE nor 255 (is 0x" 
                                    + c.ToString("X2", CultureInfo.InvariantCulture) + ".");
                    }
                }

                // Example: peer gives { 'a', IAC, NOP, 'b' }; unq is 2 when 'b' is reached, so 'b'
                // moves to offset+1 and 2 is returned.
                if (anyData) {
                    if (unq != 0) {
                        byte ch = buffer[offset + i];
                        buffer[offset + i - unq] = ch;
                    }
                } else {
                    ++ unq;
                }
            }

            // Replies are sent only after the whole batch is parsed, in one write.
            if (m_answersLen != 0)
                WriteTelnetCommand(m_answers, 0, m_answersLen);


            // Number of data octets left after protocol octets are removed.
            int ret = rd - unq;

            // We shouldn't return zero unless Negotiations/Answering has finished, and count > 0,
            // because the absense of this output would stall the caller.
            //
            // But input streams have the absence of EOF when we are getting
            // only Telnet IAC commands from a listening server (and not sending anything).
            if ((ret == 0) && (rd != 0)) {
                // A read that held only protocol octets must not return 0, since callers take 0 as
                // end of stream; only a peer read of 0 is passed on as 0.
                return Read(buffer, offset, count);
            }

            return ret;
        }

        /// <summary>Used internally to remember that a read failed due to NotImplementedException, so that further read calls won't be allowed to proceed.</summary>
        protected Exception NotImplementedException(string msg){
            m_readBroken = true;
            return new NotImplementedException(msg);
        }

        /// <summary>
        /// Determine whether this Stream was opened with access permitting reads.
        /// </summary>
        public override bool CanRead { get { return m_peer.CanRead; } }

        /// <summary>
        /// Determines whether overridden public Seek-family methods are implemented, namely this TelnetBaseStream type never returns true.
        /// </summary>
        public override bool CanSeek { get { return false; } }
        /// <summary>
        /// Determine whether this Stream was opened with access permitting writes.
        /// </summary>
        public override bool CanWrite { get { return m_peer.CanWrite; } }
        /// <summary>
        /// Implementations of Flush empty any buffered data, this type just calls Flush on the peer stream.
        /// </summary>
        public override void Flush()
        {
            m_peer.Flush();
        }

        /// <summary>
        /// Looking at the abstract decription of <see cref="Length"/>, this value has no meaningful derivation.
        /// </summary>
        public override long Length { get { throw new NotSupportedException(); } }

        /// <summary>Get (or attempt to set) the current position of the binary stream, regardless of <see cref="Length"/>.</summary>
        /// <exception cref="NotSupportedException">This type never implements Position or Length property setters.</exception>
        /// <value>There is no way to rewind a Telnet protocol connection.  This type throws <see cref="NotSupportedException">NotSupportedException</see>.</value>
        public override long Position {
            get {
                throw new NotSupportedException();
            }
            set{
                throw new NotSupportedException();
            }
        }

        protected virtual void DoHandleNegotiation(byte commandNumber, byte optionNumber)
        {
            Command command = (Command) commandNumber;
            TelnetOption option = (TelnetOption) optionNumber;

            TraceWriteLine("Received command: IAC '{0}' '{2}' (FF-{1:X2}-{3:X2})", command, commandNumber, option, optionNumber);

            HandleNegotiation(command, option);
        }

        /// <summary>
        /// Default policy: refuse every option, answering DO with WONT and WILL with DONT.
        /// </summary>
        protected virtual void HandleNegotiation(Command command, TelnetOption option)
        {
            switch (command)
            {
                case Command.Do:
                    AddResponseCommand(Command.Wont, option);
                    break;
                case Command.Will:
                    AddResponseCommand(Command.Dont, option);
                    break;
                default:
                    break;
            }
        }
        // TELNET OPTION NEGOTIATION
        protected internal void AddResponseCommand(Command command, TelnetOption option)
        {                               
            CheckAnswersSpace(3);
            m_answers[m_answersLen] = IAC;
            m_answers[m_answersLen+1] = (byte)command;
            m_answers[m_answersLen+2] = (byte) option;
            TraceWriteLine("Responding '{0}' '{1}' (0x{2:X2})", command, option, (byte) option);
            m_answersLen += 3;
        }
        
        /// <summary>
        /// Queues a framed, escaped subnegotiation reply; the first octet of response should be the
        /// option code.
        /// </summary>
        protected internal void AddResponseSubNegotiation(byte[] response)
        {
            if (response == null)
                throw new ArgumentNullException("response");

            string responseDesc = "<unknown>";
            if (response != null && response.Length != 0) {
                TelnetOption opt = (TelnetOption) response[0];
                responseDesc = "'" + opt.ToString() + "'";
            }

            TraceWriteLine("Responding with SubNeg for option " + responseDesc + " : ", response, 0, response.Length);

            byte[] esc = Escape255s(response, 0, response.Length);

            byte[] filled = new byte[esc.Length + 4];

            int i = 0;
            filled[i++] = IAC;
            filled[i++] = SB;
            esc.CopyTo(filled, i);
            i += esc.Length;
            filled[i++] = IAC;
            filled[i++] = SE;

            CheckAnswersSpace(filled.Length);
            filled.CopyTo(m_answers, m_answersLen);
            m_answersLen += filled.Length;
        }

        private void CheckAnswersSpace(int additionalLength)
        {
            if (m_answers == null) 
                m_answers = new byte[1024];

            // Answers are limited to the fixed 1024-octet buffer per Read; the >= keeps the total
            // below 1024.
            if( additionalLength + m_answersLen >= m_answers.Length)
                throw new NotSupportedException("Too Big Options send.");
        }

        private void DoHandleCommand(byte data)
        {
            TraceWriteLine("Received Command: 0x{0:X2} = {0}", data);

            HandleCommand(data);
        }

        protected virtual void HandleCommand(byte data)
        {
            TraceWriteLine("Discarding Command: 0x{0:X2} = {0}", data);
        }

        private void DoHandleSubNegotiation(byte[] data)
        {
            TraceWriteLine("Received SubNegotiation: ", data, 0, data.Length);

            HandleSubNegotiation(data);
        }

        protected virtual void HandleSubNegotiation(byte[] data)
        {
            string subNegDesc = null;
            if (data.Length >= 1) {
                TelnetOption opt = (TelnetOption) data[0];
                subNegDesc = " (" + opt.ToString() + ")";
            }

            TraceWriteLine("Discarding SubNegotiation" + subNegDesc + ": ", data, 0, data.Length);
        }

        /// <summary>
        /// Test whether the command is a Do, Dont, Will, or Wont command (raw values 251–254).
        /// </summary>
        /// <param name="command">A telnet command number.</param>
        protected static bool IsNegotiationCommand(Command command) { 
            return (command == Command.Do) || (command == Command.Dont)
                  || ( command == Command.Will) || (command == Command.Wont);
        }

        protected internal void TraceWriteLine(string message)
        {
            Trace.WriteLine(message);
        }

        protected internal void TraceWriteLine(string format, params object[] args)
        {
            TraceWriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        protected internal void TraceWriteLine(string prefixMessage, byte[] buffer, int offset, int count)
        {
            string hex = BitConverter.ToString(buffer, offset, count);
            TraceWriteLine(prefixMessage + "[ " + hex + " ]");
        }

        protected internal void TraceWriteLineIf(bool condition, string message)
        {            
            Trace.WriteLineIf(condition, message);
        }

        /// <summary>
        /// Sets the current byte position regardless of <see cref="Length"/>.
        /// </summary>
        /// <param name="offset">The byte offset, always ignored.</param>
        /// <param name="origin">One of the members of <see cref="SeekOrigin"/>, but is always ignored.</param>
        /// <exception cref="NotSupportedException">This class does not override <see cref="CanSeek"/> to return true.</exception>
        /// <remarks>DOES NOT RETURN</remarks>
        public override long Seek(long offset, SeekOrigin origin) { 
            throw new NotSupportedException();
        }

        /// <summary>Sets the current Length of the stream.</summary>
        /// <param name="value">The desired length of the current stream in bytes.</param>
        /// <exception cref="NotSupportedException">This method is never supported regardless of this stream's <see cref="Length"/> type semantics.</exception>
        /// <remarks>DOES NOT RETURN</remarks>
        public override void SetLength(long value) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Replaces an ASCII control character with an escape code (e.g. '\n').
        /// </summary>
        /// <param name="ch">Any Unicode character.</param>
        /// <returns>English-language text suitable for window captions.</returns>
        public static string UtilityShowControlChars(char ch) {        
            return UtilityShowControlChars( ch.ToString());
        }

        /// <summary>
        /// Replaces ASCII control characters with escape codes.
        /// </summary>
        /// <param name="str">Any .NET String.</param>
        /// <returns>A string suitable for use in dialog messages.</returns>
        public static string UtilityShowControlChars(string str)
        {
            if( str == null)
                throw new ArgumentNullException("str");

            StringBuilder sb = new StringBuilder(str.Length);
            foreach (char c in str)
            {                
                int intVal = c;
                if( intVal < 32)
                {
                    if( c == '\r')
                    {
                        sb.Append("\\r");
                    } else if( c == '\n') {
                        sb.Append("\\n");
                    } else if (c == '\t') {
                        sb.Append("\\t");
                    } else {
                        // Non-standard escape:
                        sb.AppendFormat(CultureInfo.InvariantCulture,  "\\x{0:x4}", intVal);
                    }
                }
                else {

                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>Internal utility function to create a string from an array of subnegotiation data.</summary>
        /// <param name="vars">Interpreted as a human readable string</param>
        internal static string Join<T>(IEnumerable<T> vars) {            
            StringBuilder sb = new StringBuilder();
            foreach (T variable in vars)
            {                
                sb.Append(variable);
                sb.Append(JOINSTR);
            }

            // Trims the trailing separator; an empty sequence gives an empty string.
            if( sb.Length > JOINSTR.Length) 
                sb.Length -= JOINSTR.Length;

            return sb.ToString();
        }

        const string JOINSTR = ", ";

    }
}
