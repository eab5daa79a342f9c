/*
 * Wraps a CTAP HID response going back to the driver. Construction throws ArgumentNullException
 * when the response is null.
 */
using Fido.CTAP;
using System;

namespace Service.Event
{
    public class ResponseReadyForDriverEventArgs : EventArgs
    {
        public readonly CtapHid Response;

        public ResponseReadyForDriverEventArgs(CtapHid response) : base()
        {
            Response = response ?? throw new ArgumentNullException("Response");
        }
    }
}
