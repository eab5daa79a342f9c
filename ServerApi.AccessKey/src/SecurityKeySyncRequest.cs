namespace ServerApi.AccessKey
{
    /// <summary>
    /// Object containing syncronization request information for a Security Key
    /// </summary>
    public struct SecurityKeySyncRequest
    {
        /// <summary>
        /// ID of the security key to syncronize
        /// </summary>
        public string ID { get; set; }
    }
}
