using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Net;

namespace TelnetExpect
{
    /// <summary>
    /// Telnet stream-reader implementing RFC 854 Telnet protocol and further option negotiation.
    /// </summary>
    public class TelnetStream : TelnetBaseStream
    {
        /// <summary>
        /// One slot for each possible option octet, so casting an option to byte always indexes
        /// within range.
        /// </summary>
        protected const int StateSize = 256;

        #region OPTION NEGOTIATION STATE
        /// <summary>
        /// An array indicating whether the remote side is currently performing a given Telnet option code.
        /// </summary>
        protected bool[] m_stateRemote = new bool[StateSize];

        /// <summary>
        /// An array indicating whether the remote side is allowed to perform a given Telnet option code.
        /// </summary>
        protected bool[] m_canRemote = new bool[StateSize];

        /// <summary>
        /// An array indicating whether the local side is currently performing a given Telnet option code.
        /// </summary>
        protected bool[] m_stateLocal = new bool[StateSize];

        /// <summary>
        /// An array indicating the state of the local side's willingness or lack thereof for a given Telnet option code.
        /// </summary>
        protected bool[] m_canLocal = new bool[StateSize];
        #endregion

        private List<TelnetOptionHandler> m_optionHandlerChain
            = new List<TelnetOptionHandler>();

        /// <summary>
        /// Constructs an instance around a supplied raw binary stream.
        /// </summary>
        /// <param name="peer">A connected raw binary stream.</param>
        /// <exception cref="ArgumentNullException"><paramref name="peer"/> is null.</exception>
        public TelnetStream(Stream peer) : base(peer)
        {
            // Virtual call made from the constructor; an override runs before the subclass's own
            // constructor body.
            SetDefaultModes();
        }
        
        /// <summary>
        /// Sets the initial expected state.
        /// </summary>
        protected virtual void SetDefaultModes()
        {
            // TELNET standards RFC 854 section "Go Ahead"
            SetRemoteMode(TelnetOption.Echo, true);
            SetRemoteMode(TelnetOption.SuppressGoAhead, true);

            SetLocalMode(TelnetOption.BinaryTransmission, true);
            SetRemoteMode(TelnetOption.BinaryTransmission, true);
        }
        
// Accessors:
        public bool GetRemoteMode(TelnetOption option)
        {
            return m_canRemote[((byte)option)];
        }

        public void SetRemoteMode(TelnetOption option, bool enable)
        {
            m_canRemote[((byte)option)] = enable;
        }

        public bool GetRemoteState(TelnetOption option)
        {
            return m_stateRemote[ (byte)option];
        }

        protected void SetRemoteState(TelnetOption option, bool enable)
        {
            m_stateRemote[ (byte)option] = enable;
        }

        public bool GetLocalMode(TelnetOption option)
        {
            return m_canLocal[((byte)option)];
        }

        public void SetLocalMode(TelnetOption option, bool enable)
        {
            m_canLocal[((byte)option)] = enable;
        }

        public bool GetLocalState(TelnetOption option)
        {
            return m_stateLocal[((byte)option)];
        }

        protected void SetLocalState(TelnetOption option, bool enable)
        {
            m_stateLocal[((byte)option)] = enable;
        }

        /// <summary>
        /// Get whether the remote option negotiation indicates that the remote end will echo back the characters recieved by "us".
        /// </summary>
        public bool IsRemoteEcho
        {
            get { return GetRemoteState(TelnetOption.Echo); }
        }

        /// <summary>
        /// Mode arrays say what may be allowed, state arrays what is in effect. WILL or WONT
        /// concern the remote side, DO or DONT the local side.
        /// </summary>
        protected override void HandleNegotiation(Command command, TelnetOption option)
        {
            bool can;
            bool curr;

            Command cmdDo;
            Command cmdDont;
            bool outgoingCmd;

            if ((command == Command.Will) || (command == Command.Wont))
            {
                // We are receiving a request to do something, or announcing/confirming that they
                // are handling the option that we either support or not.

                outgoingCmd = false;

                // Setup for "remote"
                can = GetRemoteMode(option);
                curr = GetRemoteState(option);
                cmdDo = Command.Do;
                cmdDont = Command.Dont;
            }
            else {
                outgoingCmd = true;

                // Setup for "local"
                can = GetLocalMode(option);
                curr = GetLocalState(option);
                cmdDo = Command.Will;
                cmdDont = Command.Wont;
            }

            bool willDo;
            switch (command)
            {
                case Command.Will:
                case Command.Do: {
                    if (can) {
                        willDo = true;
                    } else {
                        willDo = false;
                    }

                    // RECEIVE NEGOTIATION REQUEST
                    DoOnChangingState(outgoingCmd, option, willDo, curr, command);

                    // IMPLEMENT AND RESPOND
                    if (willDo && !curr && can)
                    {
                        AddResponseCommand(cmdDo, option);
                    }
                    else if (!can)
                    {
                        AddResponseCommand(cmdDont, option);
                    }
                    break;
                }
                    ////////////////////
                default: {
                    willDo = false;

                    // On refusal a reply is sent only when the option was on, acknowledging the
                    // switch off.
                    if (curr)
                    {
                        AddResponseCommand(cmdDont, option);
                    }
                    break;
                    /////////////////
                }
            }

            // Handlers see the old state in 'already' because they are notified before the state
            // array is updated.
            if (willDo != curr)
            {
                // We are either doing something for the first time, or doing it less often.
                // ACCOUNT FOR NEW STATE AND CALL DELEGATES
                DoOnChangedState(outgoingCmd, option, willDo, curr, command);
                if (outgoingCmd)
                {
                    SetLocalState(option, willDo);
                }
                else
                {
                    SetRemoteState(option, willDo);
                }
            }
        }

        /// <summary>
        ///  can contain code to handle events such as terminal size adjustments.
        /// </summary>
        /// <param name="local">Whether the command was the response to an outgoing request (a "do" command was an answer to "will" from remote).</param>
        /// <param name="option">The command value.</param>
        protected void DoOnChangingState(bool local, TelnetOption option, bool newState, bool already, Command command)
        {
        }

        protected void DoOnChangedState(bool local, TelnetOption option, bool newState, bool already, Command command)
        {
            foreach (TelnetOptionHandler handler in m_optionHandlerChain)
            {
                handler.DoOnChangedState(local, option, newState, already, command);
            }
        }

        /// <summary>
        /// Handlers are asked in order added; SetParent must precede Init since Init uses the
        /// Telnet property.
        /// </summary>
        public void AddOptionHandler(TelnetOptionHandler handler)
        {
            handler.SetParent(this);
            handler.Init();
            m_optionHandlerChain.Add(handler);
        }

        public ICollection<TelnetOptionHandler> GetOptionHandlers()
        {
            return new ReadOnlyCollection<TelnetOptionHandler>(m_optionHandlerChain);
        }

        protected override void HandleSubNegotiation(byte[] data)
        {
            bool success = false;
            // The first handler that queues a reply takes the subnegotiation; later handlers are
            // not asked.
            foreach (TelnetOptionHandler option in m_optionHandlerChain)
            {
                success = option.DoHandleSubNegotiation(data);
                if (success)
                    // ASSUME exclusive ownership of the option
                    break;
            }
            if (!success)
            {
                // NON-FATAL RESPONSE
                string subNegDesc = null;
                if (data.Length >= 1) {
                    TelnetOption opt = (TelnetOption)data[0];
                    subNegDesc = " (" + opt.ToString() + ")";
                }

                TraceWriteLine("Discarding SubNegotiation" + subNegDesc + ": ", data, 0, data.Length);
            }
        }

        /// <summary>
        /// Creates a connection to a host.
        /// </summary>
        /// <param name="hostName">Hostname (to be passed to <see cref="TcpClient">TcpClient</see> constructor) or IP address.</param>
        /// <exception cref="SocketException">The connection could not be made.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="hostName"/> is null.</exception>
        public static TelnetStream Connect(string hostName)
        {
            // Connects synchronously to port 23; the TcpClient is reached only through the
            // returned stream.
            return Connect(new TcpClient(hostName, DefaultPort));
        }

        /// <summary>
        /// Creates a connection to an IP address.
        /// </summary>
        /// <param name="address">Any IPAddress instance.</param>
        /// <exception cref="SocketException">The connection could not be made.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="address"/> is null.</exception>
        public static TelnetStream Connect(IPAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            TcpClient cli = new TcpClient(address.AddressFamily);
            try
            {
                cli.Connect(address, DefaultPort);
            }
            catch
            {
                cli.Close();
                throw;
            }
            return Connect(cli);
        }

        private static TelnetStream Connect(TcpClient cli)
        {
            return new TelnetStream(cli.GetStream());
        }
    }
}
