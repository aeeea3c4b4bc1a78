/*
 * Abstract option handler that, once added to a TelnetStream, lets that stream accept remote Echo
 * and SuppressGoAhead and offer TerminalType and NAWS locally. When the peer asks for the terminal
 * type, it queues a reply naming "ANSI". When local NAWS first turns on, it queues a window-size
 * subnegotiation built from the subclass's GetWindowSize. Replies go through
 * AddResponseSubNegotiation, which marks the subnegotiation as handled so later handlers in the
 * chain are skipped, and the queued bytes are written at the end of the current Read.
 */
using System;
using System.Net;
using System.Text;

namespace TelnetExpect
{
    public abstract class TerminalAnsiTelnetHandlerBase : TelnetOptionHandler
    {
        /// <summary>
        /// Each value must lie in 0 to 65535, or the checked cast in WriteAs16bitValue throws
        /// OverflowException.
        /// </summary>
        protected abstract void GetWindowSize(out int width, out int height);

        protected TerminalAnsiTelnetHandlerBase(){ }

        protected internal override void Init()
        {
            base.Init();

            // Init runs from AddOptionHandler right after SetParent, so Telnet is non-null here;
            // these modes only affect negotiations received afterwards.
            Telnet.SetRemoteMode(TelnetOption.Echo, true);
            Telnet.SetRemoteMode(TelnetOption.SuppressGoAhead, true);

            Telnet.SetLocalMode(TelnetOption.TerminalType, true); // "WILL TTYPE"
            Telnet.SetLocalMode(TelnetOption.NegotiateAboutWindowSize, true); // "WILL NAWS"

        }

        // return whether we are the target
        // for the subnegotiation
        protected override void HandleSubNegotiation(byte[] data)
        {
            if (data.Length == 0)
                return;
            byte code = data[0]; // known existence >0
            TelnetOption theOption = (TelnetOption)code;
            if (theOption == TelnetOption.TerminalType)
            {
                // Only the two-byte request of option plus code 1 (SEND) is answered, with option,
                // 0 (IS), then the four ASCII bytes of "ANSI".
                if (data.Length == 2) {
                    if (data[1] == 1) {                        
                        TraceWriteLine("Preparing to send TerminalType: {0}", "ANSI");
                        byte[] bytAnsi = Encoding.ASCII.GetBytes("ANSI");
                        byte[] retAns = new byte[2 + bytAnsi.Length];
                        int ri = 0;

                        // COPY CODE AND ZEROFY
                        retAns[ri++] = code;
                        retAns[ri++] = 0;

                        bytAnsi.CopyTo(retAns, ri);
                        ri += bytAnsi.Length;

                        // SEND
                        AddResponseSubNegotiation(retAns);
                        return;
                    }
                    else
                    {
                        TraceWriteLine("Ignoring TerminalType option; unrecognized code.");
                    }
                }
                else
                {
                    TraceWriteLine("Ignoring TerminalType option; is too short.");
                }
            }

            // Any other option falls through without a response, so the stream offers the data to
            // the next handler.
            TraceWriteLineIf(theOption == TelnetOption.NegotiateAboutWindowSize, "No NAWS subneg should be received!");
        }

        protected override void OnChangedState(bool local, TelnetOption option, bool newState, bool already, TelnetBaseStream.Command command)
        {
            if (local && option == TelnetOption.NegotiateAboutWindowSize)
            {
                // SEND TELNET-NEGOTIATED SIZE
                if (newState && !already)
                {
                    SendNawsValue();                    
                }
            }
        }

        private void SendNawsValue()
        {
            // The layout is the option byte, then width and height as big-endian 16-bit values;
            // for example, width 80 gives 0x00 0x50.
            byte[] naws = new byte[5];
            naws[0] = (byte)TelnetOption.NegotiateAboutWindowSize;
            int winW, winH;
            this.GetWindowSize(out winW, out winH);

            WriteAs16bitValue(winW, naws, 1);
            WriteAs16bitValue(winH, naws, 3);
            AddResponseSubNegotiation(naws);
        }

        private static void WriteAs16bitValue(int value, byte[] buf, int offset)
        {
            // The ushort-to-short cast keeps the bit pattern, and HostToNetworkOrder puts it in
            // big-endian order; for example, 300 becomes 0x01 0x2C.
            byte[] bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short) checked((ushort) value)));
            bytes.CopyTo(buf, offset);
        }
    }
}
