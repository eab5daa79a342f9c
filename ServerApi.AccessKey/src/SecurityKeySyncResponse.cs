namespace ServerApi.AccessKey
{
    /// <summary>
    /// Response to a syncronization request of a single security key
    /// </summary>
    public struct SecurityKeySyncResponse
    {
        /// <summary>
        /// ID of the synchronized Security Key
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// ID of the credential thats tied to this security key
        /// </summary>
        public string CredentialID { get; set; }
        //pin to be in plain text
        /// <summary>
        /// PIN tied to this security key
        /// ** PIN Should be formated in plain text convert ** 
        /// to a non-Buffer object before submission
        /// </summary>
        public string Pin { get; set; }
        /// <summary>
        /// PIN Status determins whether or not a 
        /// pin has been set for this security key
        /// </summary>
        public bool PinStatus { get; set; }
        /// <summary>
        /// Number of retries permitted by the PIN protocol
        /// </summary>
        public int Retries { get; set; }
        /// <summary>
        /// Maximum number of retries permitted by the PIN protocol
        /// </summary>
        public int MaxAttempts { get; set; }
        /// <summary>
        /// Time offset that determines when the pin will expire
        /// </summary>
        public long ExpireTime { get; set; }
    }
}
