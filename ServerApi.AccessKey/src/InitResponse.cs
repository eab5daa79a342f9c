namespace ServerApi.AccessKey
{
    /// <summary>
    /// Response that the RestAPI returns to the AccessKey client to initailize it
    /// AppID and Token are used throughout the Restful API
    /// PublicKey is used to verify the QR Token 
    /// </summary>
    public struct InitResponse
    {
        /// <summary>
        /// ID that represents the AccessKey user's App
        /// </summary>
        public string AppID { get; set; }
        /// <summary>
        /// Unique token that represents the AccssKey user's device
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Public key that is used to decode and verify QR codes
        /// </summary>
        public string PublicKey { get; set; }

        /// <summary>
        /// Overridden default object.ToString() function
        /// Prints the contents of class as  a json string
        /// </summary>
        /// <returns>
        /// String representation of this classs attributes in json format
        /// </returns>
        public override string ToString()
        {
            // The label for PublicKey is QRToken rather than PublicKey. Token and PublicKey are
            // printed in full, so this string exposes both values wherever it is logged.
            return "{ AppID: " + AppID + ", Token: " + Token + ", QRToken: " + PublicKey + " }";
        }
    }
}
