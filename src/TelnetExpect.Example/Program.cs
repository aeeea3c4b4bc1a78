using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TelnetExpect;

namespace TelnetExpect.Example
{
    /// <summary>
    /// Example: <c>TelnetExpect.Example.exe HOST [USER PASSWORD [DOMAIN]]</c> prints what the server
    /// sends and sends each line typed on standard input.
    /// </summary>
    class Program
    {
        /// <summary>The caller's part of the ANSI terminal: its window size.</summary>
        class ConsoleTerminalHandler : TerminalAnsiTelnetHandlerBase
        {
            protected override void GetWindowSize(out int width, out int height)
            {
                width = 80;
                height = 24;
            }
        }

        static void Main(string[] args)
        {
            TelnetStream telnet = TelnetStream.Connect(args[0]);
            telnet.AddOptionHandler(new ConsoleTerminalHandler());
            if (args.Length >= 3) {
                // The user is asked with a MessageBox before the credentials are sent.
                WinFormsAuthenticationNtlmTelnetHandler ntlm = new WinFormsAuthenticationNtlmTelnetHandler(new Form());
                ntlm.Credential = new NetworkCredential(args[1], args[2], args.Length >= 4 ? args[3] : "");
                telnet.AddOptionHandler(ntlm);
            }

            Thread input = new Thread(delegate() {
                string line;
                while ((line = Console.ReadLine()) != null) {
                    byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
                    telnet.Write(data, 0, data.Length);
                }
            });
            input.IsBackground = true;
            input.Start();

            Stream output = Console.OpenStandardOutput();
            byte[] buffer = new byte[1024];
            int count;
            while ((count = telnet.Read(buffer, 0, buffer.Length)) != 0) {
                output.Write(buffer, 0, count);
                output.Flush();
            }
        }
    }
}
