using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerApi.AccessKey
{
    /// <summary>
    /// The server's AccessKey REST API: app registration, CTAP messages for the user's Accesskey,
    /// offline logs and the sync of credentials and security keys.
    /// </summary>
    public class AccessKeyApi
    {
        private string _serverAddress;
        private string _appId;
        private HttpClient _http;

        public AccessKeyApi(string serverAddress, string appId, string token, ProxyConfig proxy)
        {
            _serverAddress = serverAddress.TrimEnd('/');
            _appId = appId;
            // A CTAP message is answered only when the server has its answer, so requests may wait long.
            _http = Utilities.Utils.GetHttpClient(proxy, token, TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Registers a new app; the server gives its AppID, Token and PublicKey.
        /// </summary>
        public InitResponse Init()
        {
            return JsonConvert.DeserializeObject<InitResponse>(Post("init", "{}"));
        }

        /// <summary>
        /// Sends the hex CTAP request for the Accesskey and waits for the answer.
        /// </summary>
        public RestApiResponse SendMessage(string accessKeyId, string message, ushort taskId)
        {
            var request = new { appId = _appId, accessKeyId, message, taskId };
            return new RestApiResponse(JObject.Parse(Post("message", JsonConvert.SerializeObject(request))), taskId);
        }

        public bool SendOfflineLogs(string json)
        {
            return Send("offline-logs", json).IsSuccessStatusCode;
        }

        /// <summary>
        /// The server answers with its record of each credential it knows; unknown ones are left out.
        /// </summary>
        public List<CredentialSyncResponse> SyncCredentials(CredentialSyncRequest[] credentials)
        {
            return JsonConvert.DeserializeObject<List<CredentialSyncResponse>>(Post("sync/credentials", JsonConvert.SerializeObject(credentials)));
        }

        public List<SecurityKeySyncResponse> SyncSecurityKeys(SecurityKeySyncRequest[] securityKeys)
        {
            return JsonConvert.DeserializeObject<List<SecurityKeySyncResponse>>(Post("sync/security-keys", JsonConvert.SerializeObject(securityKeys)));
        }

        private string Post(string path, string json)
        {
            var response = Send(path, json);
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        private HttpResponseMessage Send(string path, string json)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return _http.PostAsync($"{_serverAddress}/accesskey/{path}", content).GetAwaiter().GetResult();
        }
    }
}
