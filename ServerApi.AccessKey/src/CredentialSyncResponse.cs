namespace ServerApi.AccessKey
{
    /// <summary>
    /// Response that the RestAPI returns regarding a synchronization request for a credential
    /// </summary>
    public struct CredentialSyncResponse
    {
        /// <summary>
        /// ID of the synchronized credential
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// Latest counter stored by the server database
        /// </summary>
        public int SignCount { get; set; } 
    }
}
