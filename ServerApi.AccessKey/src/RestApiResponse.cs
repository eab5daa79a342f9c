using Newtonsoft.Json.Linq;

namespace ServerApi.AccessKey
{
    /// <summary>
    /// Response to the request that is initially sent when the AccessKey client auto-deteccts a QR code
    /// </summary>
    public struct RestApiResponse
    {
        /// <summary>
        /// Response that RestAPI returns to the AccessKey client
        /// </summary>
        public string MsgResponse { get; set; }
        /// <summary>
        /// Response taken from a specific device
        /// </summary>
        public string GetInfo { get; set; }
        /// <summary>
        /// Class that holds info on whether or not the AccessKey
        /// User's working device is offline
        /// </summary>
        public Offline ? OfflineAccess { get; set; }
        /// <summary>
        /// Determines the kind of info that the AccessKey client should be returning 
        /// </summary>
        public ushort TaskID { get; set; }

        /// <summary>
        /// Constructor that initializes object directly from json response
        /// </summary>
        /// <param name="jsonResponse">Json response from RestAPI</param>
        public RestApiResponse(JObject jsonResponse, ushort taskID)
        {
            // TaskID comes from the caller, not the JSON, so the reply keeps the task that issued
            // the request.
            TaskID = taskID;
            // The string casts yield null for absent keys rather than throwing, so callers must
            // expect null MsgResponse and GetInfo.
            MsgResponse = (string)jsonResponse["msgResponse"];
            GetInfo= (string)jsonResponse["getInfo"];
            // The offline block is optional; when the key is absent OfflineAccess stays null. A
            // present key holding a non-object value makes the JObject cast throw.
            if (jsonResponse.ContainsKey("offline") )
            {
                // Inside the block, a missing or null hasOfflineAccess makes the bool cast throw,
                // while missing credentialId or deviceId become null strings.
                JObject offlineAccessJson = (JObject)jsonResponse["offline"];
                OfflineAccess = new Offline()
                {
                    HasOfflineAccess = (bool)offlineAccessJson["hasOfflineAccess"],
                    CredentialID = (string)offlineAccessJson["credentialId"],
                    DeviceID = (string)offlineAccessJson["deviceId"]
                };
            }
            else
            {
                // A struct constructor must assign every property before returning, so this branch
                // is required even though null is the default.
                OfflineAccess = null;
            }
        }
        /// <summary>
        /// Overrided Default ToString function 
        /// Returns a string that represents the objects attributes
        /// </summary>
        /// <returns>
        /// String representation of object in json format
        /// </returns>
        public override string ToString()
        {
            // A null OfflineAccess prints as an empty value after the label.
            return $"{{ TaskID: {TaskID}, response: {MsgResponse}, getInfo: {GetInfo}, OfflineAccess: {OfflineAccess} }}";
        }

        /// <summary>
        /// Struct that serves as a container to handle offline access
        /// </summary>
        public struct Offline
        {
            /// <summary>
            /// Determines if the user has offline access on this device
            /// </summary>
            public bool HasOfflineAccess { get; set; }
            /// <summary>
            /// ID of the credential registered to this device
            /// </summary>
            public string CredentialID { get; set; }
            /// <summary>
            /// Device ID of the working device 
            /// </summary>
            public string DeviceID { get; set; }
            /// <summary>
            /// default ToString function that returns the string representation of the object in json format
            /// </summary>
            /// <returns>
            /// string representation of this object in json format
            /// </returns>
            public override string ToString()
            {
                return $"{{ HasOfflineAccess: {HasOfflineAccess}, CredentialID: {CredentialID}, DeviceID: {DeviceID}}}";
            }
        }
    }
}
