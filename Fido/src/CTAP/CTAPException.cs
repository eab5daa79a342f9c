using System;

namespace Fido.CTAP
{
    /// <summary>
    /// Ends a command with the status byte to answer; OK is thrown too, by commands that answer
    /// with the status alone.
    /// </summary>
    public class CTAPException : Exception
    {
        public CtapStatusCode StatusCode { get; }

        public CTAPException(CtapStatusCode statusCode) : base(statusCode.ToString())
        {
            StatusCode = statusCode;
        }
    }
}
