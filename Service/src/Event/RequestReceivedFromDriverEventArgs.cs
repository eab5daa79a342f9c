/*
 * Carries a CTAP HID request from the driver together with the security key it is addressed to. A
 * null request is rejected with ArgumentNullException.
 */
using Fido.CTAP;
using System;

namespace Service.Event
{
    public class RequestReceivedFromDriverEventArgs : EventArgs
    {
        public readonly CtapHid Packet;
        public readonly Constants.SecurityKeyNames DestinationID;
        public RequestReceivedFromDriverEventArgs(CtapHid request, Constants.SecurityKeyNames destinationID)
        {
            Packet = request ?? throw new ArgumentNullException("request");
            DestinationID = destinationID;
        }
    }
}
