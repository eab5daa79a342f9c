/*
 * Relays CTAP commands to a smartphone through a server socket connection. Each command is
 * reframed for BLE and sent in the background under the current TaskID, and a keep-alive packet
 * goes back to the caller straight away. The socket's response event keeps only a reply whose
 * RequestID matches TaskID. GetResponse later takes that reply, converts it back to CTAP HID on
 * the key's channel, and clears it. Requests and cancels are addressed with the OBR access token
 * when OBR is configured, and with the paired device ID otherwise.
 */
using System;
using Fido.CTAP;
using BluetoothHandler;
using ServerApi.SmartPhone;
using System.Threading.Tasks;
using Service.Utilities;
using Service.ServiceManager;

namespace Service.SecurityKeys
{
    class SmartPhoneSecurityKey : FidoSecurityKey
    {
        /// <summary>
        /// 20 × 60 × 10,000,000 = 12,000,000,000 ticks of 100 ns each. The L suffix makes the
        /// product a long, because int arithmetic would overflow past about 2.1 billion.
        /// </summary>
        public const long TWENTY_MINUTES_TICKS = 20L *  /* minutes */
                                           60 * /* 1 min */
                                           10000000;
        private const string CANCEL_REQUEST = "BE0000";
        private SmartPhoneApi _api;
        private SocketResponse? _response;
        private Advertiser _advertiser;
        public SmartPhoneSecurityKey() : base()
        {
            // Without a Dev section the release server address is used, otherwise the dev server
            // address; the token and proxy are the same either way.
            if (ServiceManager.Service.GlobalConfig.Dev == null)
            {
                // Release version
                _api = new SmartPhoneApi(ServiceManager.Service.ReleaseServerAddress, ServiceManager.Service.GlobalConfig.Token, true, Utilities.Utils.GetProxy());
            }
            else
            {
                _api = new SmartPhoneApi(ServiceManager.Service.GlobalConfig.Dev.ServerAddress, ServiceManager.Service.GlobalConfig.Token, true, Utilities.Utils.GetProxy());
            }
            // Delivery confirmations set IsDelivered, and socket responses are filtered into
            // _response for GetResponse.
            _api.SocketIO.MessageDeliveredEventHandler += NotifyMessageDelivered;
            _api.SocketIO.SocketResponseReadyEventHandler += SmartPhoneResponseReceived;
            _advertiser = new Advertiser();

            Logger.Log.Debug($"Server address is: {_api.ServerAddress}");
        }
        private void SmartPhoneResponseReceived(object sender, SocketResponse? response)
        {
            Logger.Log.Info($"{response}");
            // A reply whose RequestID is not the current TaskID belongs to an earlier task and is
            // discarded, so it is never returned for the current one.
            if (response?.RequestID != TaskID)
            {
                Logger.Log.Info($"Dropping Late response #{response?.RequestID} waiting for #{TaskID}");
                return;
            }
            _response = response;
        }
        private bool IsObrActive() => ServiceManager.Service.GlobalConfig.OBR != null;
        private bool HasPairedDevice() => ServiceManager.Service.GlobalConfig.PairedDevice != null;
        protected override Fido.CTAP.CtapHid OnAuthenticatorCommandReceived(CtapHid request)
        {
            // With neither a paired device nor OBR there is nowhere to send the command, so it
            // fails at once with ERR_OTHER on the request's channel.
            if (!HasPairedDevice() && !IsObrActive())
            {
                Logger.Log.Warn("[SmartPhoneSecurityKey.OnAuthenticatorCommandRecived] No smart phone has been paired yet, canceling the operation...");
                return CtapHidUtils.MakeCborResponse(Fido.CTAP.CtapStatusCode.ERR_OTHER, request.ChannelId);
            }
            // Channel bytes become uppercase hex with the dashes removed. For example
            // {0x01,0x0A,0xFF,0x10} becomes "01-0A-FF-10", then "010AFF10".
            var channelIdString = BitConverter.ToString(request.ChannelId).Replace("-", "");
            var bleRequest = request.ToFidoBle();
            // Send the request to the phone.
            if (IsObrActive())
            {
                // OBR is checked first, so when both are configured the request goes out with the
                // OBR token and no device ID. The send runs on a background task so this method
                // can return the keep-alive without waiting.
                Task.Run(() =>
                {
                    _api.SocketIO.Send(new SocketRequest()
                    {
                        RequestID = TaskID,
                        DeviceID = null,
                        Message = bleRequest.ToString(),
                        OBRToken = ServiceManager.Service.GlobalConfig.OBR.AccessToken,
                        ProximityID = _advertiser.advertisingDataHex,
                        ChannelID = channelIdString
                    });
                });
            }
            else
            {
                Task.Run(() =>
                {
                    _api.SocketIO.Send(new SocketRequest()
                    {
                        RequestID = TaskID,
                        DeviceID = ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID,
                        Message = bleRequest.ToString(),
                        OBRToken = null,
                        ProximityID = _advertiser.advertisingDataHex,
                        ChannelID = channelIdString
                    });
                });
            }
            // Return a keep alive packet to move the authntication along.
            return CtapHidUtils.MakeKeepAlivePacket(request.ChannelId, KeepAliveType);
        }
        protected override Fido.CTAP.CtapHid GetResponse()
        {
            // Null means no matching reply has arrived yet.
            if (_response == null)
                return null;
            // TaskID may have advanced since the reply was stored, so a mismatched reply is
            // cleared rather than returned.
            if (_response?.RequestID != TaskID)
            {
                _response = null;
                return null;
            }
            if (!string.IsNullOrEmpty(_response?.GetInfo))
                UpdateGetInfo(_response?.GetInfo, false);
            // Clearing _response afterwards ensures each reply is handed out only once.
            var response = new CtapBle(_response?.Data).ToFidoCtapHid(ChannelId);
            _response = null;
            return response;
        }
        protected override void SendCancelToServer(CtapHid request)
        {
            Logger.Log.Debug($"[SmartPhoneSecurityKey.SendCancelToServer] Sending cancel to the server.");
            var channelIdString = BitConverter.ToString(request.ChannelId).Replace("-", "");
            _api.SocketIO.Send(new SocketRequest()
            {
                RequestID = (ushort)(TaskID * 2),
                DeviceID = IsObrActive() ? null : ServiceManager.Service.GlobalConfig.PairedDevice.DeviceID,
                Message = CANCEL_REQUEST,
                OBRToken = IsObrActive() ? ServiceManager.Service.GlobalConfig.OBR.AccessToken : null,
                ProximityID = null,
                ChannelID = channelIdString
            });
        }

        protected override void OnInitCommandRecived(CtapHid request)
        {
            // Restarted on every init command; its advertising data is attached as ProximityID to
            // each command sent to the phone.
            _advertiser.Start(40000);
        }

        protected override CtapHid PreProcessIncomingRequest(CtapHid request)
        {
            // Requests are passed through unchanged.
            return request;
        }
        public void NotifyMessageDelivered(object sender, SocketRequest request)
        {
            Logger.Log.Debug(request.ToString());
            // Set for any delivered message, without checking which request it was.
            IsDelivered = true;
        }
    }
}
