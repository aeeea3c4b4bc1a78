namespace TelnetExpect
{
    /// <summary>
    /// Telnet option codes, at their RFC numbers.
    /// </summary>
    public enum TelnetOption : byte
    {
        /// <summary>RFC 856</summary>
        BinaryTransmission = 0,
        /// <summary>RFC 857</summary>
        Echo = 1,
        /// <summary>RFC 858</summary>
        SuppressGoAhead = 3,
        /// <summary>RFC 1091</summary>
        TerminalType = 24,
        /// <summary>RFC 1073</summary>
        NegotiateAboutWindowSize = 31,
        /// <summary>RFC 2941</summary>
        Authentication = 37
    }
}
