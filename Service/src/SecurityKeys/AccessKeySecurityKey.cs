/*
 * Carries CTAP requests for the Accesskey card that the tag reader names. Online,
 * OnAuthenticatorCommandReceived starts a server call and returns a keepalive. The base class then
 * polls GetResponse until that call has finished. Offline, ProcessOffline answers straight away
 * from the local store. Either path ends with a credentials sync. The card's authenticator info,
 * any offline-access grant and the offline log come from server answers or from offline
 * assertions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DB.Model;
using Fido.Command;
using Fido.CTAP;
using GrpcClients;
using PeterO.Cbor;
using ServerApi.AccessKey;
using Service.ServiceProvider;
using Service.Utilities;

namespace Service.SecurityKeys
{
    /// <summary>
    /// The user's Accesskey card, known by the id that the reader service reads. Online its
    /// requests go to the server; offline ClientPIN and GetAssertion are answered from the store
    /// and each assertion is logged for the next sync.
    /// </summary>
    class AccessKeySecurityKey : FidoSecurityKey
    {
        private readonly AccessKeyApi _api;
        private readonly CredentialsSyncProvider _credentialsSync;
        private readonly AccesskeyOfflineLogSyncProvider _offlineLogSync;
        /// <summary>
        /// The server call for the current request. GetResponse hands out its result once and
        /// clears it, and a cancel drops it.
        /// </summary>
        private Task<RestApiResponse> _pending;
        /// <summary>
        /// The latest offline-access grant from the server. Here it is only stored and logged.
        /// </summary>
        private RestApiResponse.Offline? _offlineAccess;

        public AccessKeySecurityKey() : base()
        {
            var config = ServiceManager.Service.GlobalConfig;
            _api = new AccessKeyApi(ServiceManager.Service.ServerAddress, config.AppID, config.Token, Utils.GetProxy());
            _credentialsSync = new CredentialsSyncProvider(_api);
            _offlineLogSync = new AccesskeyOfflineLogSyncProvider(_api);
        }

        private static bool IsOnline() =>
            NetworkConnectionMonitor.ConnectionMonitor.InternetConnectionState == NetworkConnectionMonitor.ConnectionState.Conected;

        protected override CtapHid OnAuthenticatorCommandReceived(CtapHid request)
        {
            string accessKeyId;
            try
            {
                // Any failure to read a card, an exception of any kind, ends the request as having
                // no credentials.
                accessKeyId = TagReaderApi.Read();
            }
            catch (Exception e)
            {
                Logger.Log.Warn($"[AccessKeySecurityKey] No Accesskey to read: {e.Message}");
                return CtapHidUtils.MakeCborResponse(CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS, request.ChannelId);
            }

            if (!IsOnline())
            {
                return ProcessOffline(accessKeyId, request);
            }
            // The hex payload and task id are copied into locals before Task.Run. The lambda must
            // keep this request's values even after the next request changes TaskID.
            string message = Convert.ToHexString(request.Payload);
            ushort taskId = TaskID;
            _pending = Task.Run(() => _api.SendMessage(accessKeyId, message, taskId));
            // A keepalive reply makes the base class start polling GetResponse instead of sending
            // this packet as the answer.
            return CtapHidUtils.MakeKeepAlivePacket(request.ChannelId, KeepAliveType);
        }

        protected override CtapHid GetResponse()
        {
            if (_pending == null || !_pending.IsCompleted)
            {
                // Null tells the base loop to send another keepalive and ask again later.
                return null;
            }
            var pending = _pending;
            // Clearing the field before looking at the result means each answer is handed out only
            // once, even if the loop calls again.
            _pending = null;
            if (pending.IsFaulted)
            {
                Logger.Log.Error($"[AccessKeySecurityKey] The server did not answer: {pending.Exception.InnerException?.Message}");
                return CtapHidUtils.MakeCborResponse(CtapStatusCode.ERR_OTHER, ChannelId);
            }
            RestApiResponse response = pending.Result;
            if (!string.IsNullOrEmpty(response.GetInfo))
            {
                // An empty GetInfo from the server keeps the one already known.
                UpdateGetInfo(response.GetInfo, false);
            }
            if (response.OfflineAccess != null)
            {
                _offlineAccess = response.OfflineAccess;
                Logger.Log.Info($"[AccessKeySecurityKey] Offline access: {_offlineAccess}");
            }
            _credentialsSync.SyncDatabase();
            return new CtapHid(ChannelId, CtapHidCommands.Cbor, Convert.FromHexString(response.MsgResponse));
        }

        protected override void SendCancelToServer(CtapHid request)
        {
            // The server call cannot be recalled; its answer is dropped.
            _pending = null;
        }

        private CtapHid ProcessOffline(string accessKeyId, CtapHid request)
        {
            try
            {
                SecurityKey securityKey = SecurityKey.FindByDeviceID(accessKeyId) ?? throw new CTAPException(CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS);
                // The first payload byte selects the sub-command and the remaining bytes are its
                // CBOR parameters. A payload of a single byte decodes to an empty map.
                CBORObject parameters = request.Payload.Length > 1 ? CBORObject.DecodeFromBytes(request.Payload.Skip(1).ToArray()) : CBORObject.NewMap();
                byte[] response;
                switch ((CborSubCommands)request.Payload[0])
                {
                    case CborSubCommands.AuthenticatorClientPin:
                        response = new ClientPinCommand(securityKey.Id).Process(parameters).EncodeToBytes();
                        break;
                    case CborSubCommands.GetAssertion:
                        var getAssertion = new GetAssertionCommand(securityKey.Id);
                        // Throws no credentials unless the store can answer this assertion
                        // offline, so nothing is logged for a refused request.
                        if (!getAssertion.HasOffline(parameters, false))
                        {
                            throw new CTAPException(CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS);
                        }
                        response = getAssertion.Process(parameters).EncodeToBytes();
                        WriteOfflineLog(securityKey);
                        break;
                    // GetInfo can only be answered offline after a server answer has supplied it.
                    // Until then it falls through to invalid command.
                    case CborSubCommands.GetInfo when GetInfo != null:
                        response = Convert.FromHexString(GetInfo);
                        break;
                    default:
                        throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_COMMAND);
                }
                _credentialsSync.SyncDatabase();
                // The command's CBOR is sent behind an OK status byte. Errors leave through the
                // catch below as a bare status byte.
                return new CtapHid(request.ChannelId, CtapHidCommands.Cbor, new byte[] { (byte)CtapStatusCode.OK }.Concat(response).ToArray());
            }
            catch (CTAPException e)
            {
                return CtapHidUtils.MakeCborResponse(e.StatusCode, request.ChannelId);
            }
        }

        private static void WriteOfflineLog(SecurityKey securityKey)
        {
            Credential credential = securityKey.Credential;
            RP rp = credential.RP;
            User user = credential.User;
            Model<OfflineLog>.Insert(new OfflineLog()
            {
                ID = Model<OfflineLog>.FindAll().Select(l => l.ID).DefaultIfEmpty(0).Max() + 1,
                Time = DateTime.UtcNow.ToString("o"),
                CredID = credential.Id,
                RPId = rp.Id,
                RPName = rp.Name,
                UserId = user.Id,
                UserName = user.Name,
                UserDisplayName = user.DisplayName,
                DeviceID = securityKey.DeviceId,
                Token = credential.Token
            });
        }
    }
}
