namespace ServerApi.SmartPhone
{
    /// <summary>
    /// A CTAP request relayed through the server's socket to the paired phone (by DeviceID) or to
    /// the OBR user's phone (by OBRToken).
    /// </summary>
    public struct SocketRequest
    {
        public ushort RequestID { get; set; }
        public string DeviceID { get; set; }
        /// <summary>
        /// Hex of the BLE frame.
        /// </summary>
        public string Message { get; set; }
        public string OBRToken { get; set; }
        public string ProximityID { get; set; }
        public string ChannelID { get; set; }

        public override string ToString()
        {
            return $"{{ RequestID: {RequestID}, DeviceID: {DeviceID}, Message: {Message}, ProximityID: {ProximityID}, ChannelID: {ChannelID} }}";
        }
    }
}
