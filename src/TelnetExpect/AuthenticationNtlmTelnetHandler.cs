using System;
using System.IO;
using System.Net;
using System.Globalization;
using Mono.Security.Protocol.Ntlm;

namespace TelnetExpect
{
    /// <summary>
    /// Client side of the Telnet AUTHENTICATION option (RFC 2941) by NTLM, as MS-TNAP lays it out.
    /// </summary>
    /// <remarks>Subclasses decide how the user is asked, see <see cref="Prompt"/>.</remarks>
    public abstract class AuthenticationNtlmTelnetHandler : TelnetOptionHandler
    {
        // RFC 2941 subcommands and authentication types.
        const byte IS = 0;
        const byte SEND = 1;
        const byte REPLY = 2;
        const byte AuthTypeNull = 0;
        const byte AuthTypeNtlm = 15;

        // MS-TNAP NTLM_CommandCode values.
        const byte NtlmNegotiate = 0;
        const byte NtlmChallenge = 1;
        const byte NtlmAuthenticate = 2;
        const byte NtlmAccept = 3;
        const byte NtlmReject = 4;

        /// <summary>Null to ask the user, true to authenticate without asking, false to decline without asking.</summary>
        private readonly bool? m_promptOrForce;

        protected AuthenticationNtlmTelnetHandler(bool? promptOrForce)
        {
            m_promptOrForce = promptOrForce;
            Credential = CredentialCache.DefaultNetworkCredentials;
        }

        /// <summary>
        /// The credentials sent to the server, by default those the system holds for the user.
        /// </summary>
        public NetworkCredential Credential { get; set; }

        /// <summary>Asks the user whether the credentials may be sent.</summary>
        /// <returns>true to authenticate by NTLM, false to leave the login to the server.</returns>
        protected abstract bool Prompt(string message);

        protected internal override void Init()
        {
            base.Init();

            Telnet.SetLocalMode(TelnetOption.Authentication, true); // "WILL AUTHENTICATION"
        }

        protected override void HandleSubNegotiation(byte[] data)
        {
            if (data.Length < 2 || (TelnetOption)data[0] != TelnetOption.Authentication)
                return;

            if (data[1] == SEND) {
                // The offer is a list of (type, modifier) pairs.
                bool ntlmOffered = false;
                for (int i = 2; i + 1 < data.Length; i += 2) {
                    if (data[i] == AuthTypeNtlm && data[i + 1] == 0)
                        ntlmOffered = true;
                }

                if (ntlmOffered && (m_promptOrForce ?? Prompt(string.Format(CultureInfo.InvariantCulture,
                        "Log in to the server with the credentials of user '{0}\\{1}'?", Credential.Domain, Credential.UserName)))) {
                    SendNtlm(NtlmNegotiate, new Type1Message().GetBytes());
                } else {
                    // The server then falls back to its own login.
                    AddResponseSubNegotiation(new byte[] { (byte)TelnetOption.Authentication, IS, AuthTypeNull, 0 });
                }
            } else if (data[1] == REPLY && data.Length >= 5 && data[2] == AuthTypeNtlm) {
                if (data[4] == NtlmChallenge) {
                    // NTLM_DataSize, then NTLM_BufferType, then the CHALLENGE message.
                    byte[] challenge = new byte[BitConverter.ToInt32(data, 5)];
                    Array.Copy(data, 13, challenge, 0, challenge.Length);

                    Type3Message authenticate = new Type3Message(new Type2Message(challenge));
                    authenticate.Domain = Credential.Domain;
                    authenticate.Username = Credential.UserName;
                    authenticate.Password = Credential.Password;
                    SendNtlm(NtlmAuthenticate, authenticate.GetBytes());
                } else {
                    TraceWriteLineIf(data[4] == NtlmAccept, "NTLM authentication accepted.");
                    TraceWriteLineIf(data[4] == NtlmReject, "NTLM authentication rejected.");
                }
            }
        }

        /// <summary>Replies IS NTLM with the MS-TNAP header before the NTLM message.</summary>
        private void SendNtlm(byte command, byte[] message)
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(new byte[] { (byte)TelnetOption.Authentication, IS, AuthTypeNtlm, 0, command }, 0, 5);
            ms.Write(BitConverter.GetBytes(message.Length), 0, 4);
            ms.Write(BitConverter.GetBytes(2), 0, 4); // NTLM_BufferType
            ms.Write(message, 0, message.Length);
            AddResponseSubNegotiation(ms.ToArray());
        }
    }
}
