namespace ServerApi.SmartPhone
{
    /// <summary>
    /// The phone's answer to the SocketRequest with the same RequestID.
    /// </summary>
    public struct SocketResponse
    {
        public ushort RequestID { get; set; }
        public string GetInfo { get; set; }
        /// <summary>
        /// Hex of the BLE frame.
        /// </summary>
        public string Data { get; set; }

        public override string ToString()
        {
            return $"{{ RequestID: {RequestID}, GetInfo: {GetInfo}, Data: {Data} }}";
        }
    }
}
