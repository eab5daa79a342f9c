namespace ServerApi.AccessKey
{
    /// <summary>
    /// Request that is to be sent when the Sign Count of a security key has exceeded the max count
    /// </summary>
    public struct CredentialSyncRequest
    {
        /// <summary>
        /// ID of the Credential that must be synchronized
        /// </summary>
        public string CredentialID { get; set; }
        /// <summary>
        /// Latest counter value stored by the localized working device
        /// </summary>
        public int SignCount { get; set; } 
    }
}
