namespace Fido.CTAP
{
    public static class CtapHidUtils
    {
        /// <summary>
        /// A CBOR reply that holds only the status byte.
        /// </summary>
        public static CtapHid MakeCborResponse(CtapStatusCode status, byte[] channelId)
        {
            return new CtapHid(channelId, CtapHidCommands.Cbor, new byte[] { (byte)status });
        }

        public static CtapHid MakeKeepAlivePacket(byte[] channelId, KeepAliveType keepAliveType)
        {
            return new CtapHid(channelId, CtapHidCommands.KeepAlive, new byte[] { (byte)keepAliveType });
        }
    }
}
