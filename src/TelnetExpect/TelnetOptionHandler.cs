using System.Net.Sockets;

namespace TelnetExpect
{
    /// <summary>
    /// A base-type for receiving subnegotiation.
    /// </summary>
    /// <remarks>Examples include ANSI/VT100 terminal support, which must respond with window sizes, etc.</remarks>
    public abstract class TelnetOptionHandler
    {
        /// <summary>
        /// Null until SetParent runs; the helper methods below need it set.
        /// </summary>
        private TelnetStream m_telnet;
        private bool m_gotData;

        /// <summary>Initializes an instance.</summary>
        protected TelnetOptionHandler() { }

        /// <summary>Allows the instance to set up the parent Telnet Stream.</summary>
        /// <remarks>Implementations can override this method to also (or instead) provide these functions.  The base implementation does nothing.</remarks>
        protected internal virtual void Init()
        { }

        /// <summary>
        /// Shares Telnet instance with this option handler
        /// </summary>
        internal void SetParent(TelnetStream telnet)
        {
            m_telnet = telnet;
        }

        /// <summary>The TelnetStream parent instance.</summary>
        protected TelnetStream Telnet { get { return m_telnet; } }

        /// <summary>
        /// Internally consume subnegotiations to determine if we are responsible for handling the data.
        /// </summary>
        internal bool DoHandleSubNegotiation(byte[] data)
        {
            // Reset before each call so a reply from an earlier subnegotiation is not counted.
            m_gotData = false;
            HandleSubNegotiation(data);
            return m_gotData;
        }

        /// <summary>To be overridden by implementations that handle subnegotiation commands.</summary>
        /// <param name="data">A bit-array received in subnegotiation mode.  The first octet is the <see cref="TelnetOption"/> of the caller.</param>
        protected virtual void HandleSubNegotiation(byte[] data)
        {
        }

        internal void DoOnChangedState(bool local, TelnetOption option, bool newState, bool already, TelnetBaseStream.Command command)
        {
            OnChangedState(local, option, newState, already, command);
        }

        protected virtual void OnChangedState(bool local, TelnetOption option, bool newState, bool already, TelnetBaseStream.Command command)
        { }

        protected void AddResponseSubNegotiation(byte[] response)
        {
            m_telnet.AddResponseSubNegotiation(response);
            // Queuing a reply is what marks this handler as having handled the subnegotiation.
            m_gotData = true;
        }

        //
        // [Offered for the convenience of subclass-developers:]

        protected void TraceWriteLine(string message)
        {
            m_telnet.TraceWriteLine(message);
        }

        protected void TraceWriteLine(string format, params object[] args)
        {
            m_telnet.TraceWriteLine(format, args);
        }

        protected void TraceWriteLine(string prefixMessage, byte[] buffer, int offset, int count)
        {
            m_telnet.TraceWriteLine(prefixMessage, buffer, offset, count);
        }

        protected void TraceWriteLineIf(bool condition, string message)
        {
            m_telnet.TraceWriteLineIf(condition, message);
        }
    }
}
