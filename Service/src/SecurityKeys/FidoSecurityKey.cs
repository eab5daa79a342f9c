using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Fido.Constants;
using Fido.CTAP;

namespace Service.SecurityKeys
{
    /// <summary>
    /// The CTAPHID side that every key shares: channel allocation, PING, CANCEL, and CBOR requests
    /// that the key answers at once or later. While a later answer is pending, keepalives go out
    /// until GetResponse returns it. Every reply goes to Router.ResponseReady with its task id.
    /// </summary>
    public abstract class FidoSecurityKey
    {
        private static readonly byte[] BroadcastChannel = { 0xFF, 0xFF, 0xFF, 0xFF };
        private const int KeepAliveIntervalMs = 100;
        private const int ResponseTimeoutMs = 30000;

        private bool _waiting;

        protected ushort TaskID { get; private set; }
        protected byte[] ChannelId { get; private set; }
        protected bool IsDelivered { get; set; }

        /// <summary>
        /// Processing until the request has reached the key, then waiting for the user there.
        /// </summary>
        protected KeepAliveType KeepAliveType => IsDelivered ? KeepAliveType.UpNeeded : KeepAliveType.ProcessPending;

        /// <summary>
        /// The authenticator info (hex CBOR) that the key last reported.
        /// </summary>
        protected string GetInfo { get; private set; }

        public void OnFidoRequestReceived(CtapHid packet, ushort taskId)
        {
            TaskID = taskId;
            switch (packet.Command)
            {
                case CtapHidCommands.Init:
                    // nonce, the new channel, protocol 2, version 1.0.0, capabilities
                    byte[] channel = packet.ChannelId.SequenceEqual(BroadcastChannel) ? RandomNumberGenerator.GetBytes(4) : packet.ChannelId;
                    byte[] payload = packet.Payload.Take(8).Concat(channel)
                        .Concat(new byte[] { 2, 1, 0, 0, (byte)(CapabilityFlag.Cbor | CapabilityFlag.Nmsg) }).ToArray();
                    OnInitCommandRecived(packet);
                    Router.ResponseReady(this, new CtapHid(packet.ChannelId, CtapHidCommands.Init, payload), taskId);
                    break;
                case CtapHidCommands.Ping:
                    Router.ResponseReady(this, new CtapHid(packet.ChannelId, CtapHidCommands.Ping, packet.Payload), taskId);
                    break;
                case CtapHidCommands.Cancel:
                    if (_waiting)
                    {
                        _waiting = false;
                        SendCancelToServer(packet);
                        Router.ResponseReady(this, CtapHidUtils.MakeCborResponse(CtapStatusCode.CTAP2_ERR_KEEPALIVE_CANCEL, packet.ChannelId), taskId);
                    }
                    break;
                case CtapHidCommands.Cbor:
                    ChannelId = packet.ChannelId;
                    IsDelivered = false;
                    CtapHid response = OnAuthenticatorCommandReceived(PreProcessIncomingRequest(packet));
                    if (response.Command == CtapHidCommands.KeepAlive)
                    {
                        WaitForResponse(taskId);
                    }
                    else
                    {
                        Router.ResponseReady(this, response, taskId);
                    }
                    break;
                default:
                    Router.ResponseReady(this, new CtapHid(packet.ChannelId, CtapHidCommands.Error, new byte[] { (byte)CtapStatusCode.CTAP1_ERR_INVALID_COMMAND }), taskId);
                    break;
            }
        }

        /// <summary>
        /// Sends a keepalive every 100 ms until GetResponse has the answer, a newer request
        /// (a cancel too) takes the task id, or 30 s pass.
        /// </summary>
        private void WaitForResponse(ushort taskId)
        {
            _waiting = true;
            Task.Run(async () =>
            {
                var watch = Stopwatch.StartNew();
                while (taskId == TaskID && watch.ElapsedMilliseconds < ResponseTimeoutMs)
                {
                    CtapHid response;
                    try
                    {
                        response = GetResponse();
                    }
                    catch (Exception e)
                    {
                        Logger.Log.Error($"[FidoSecurityKey] Bad answer from the key: {e.Message}");
                        response = CtapHidUtils.MakeCborResponse(CtapStatusCode.ERR_OTHER, ChannelId);
                    }
                    if (response != null)
                    {
                        _waiting = false;
                        Router.ResponseReady(this, response, taskId);
                        return;
                    }
                    Router.ResponseReady(this, CtapHidUtils.MakeKeepAlivePacket(ChannelId, KeepAliveType), taskId);
                    await Task.Delay(KeepAliveIntervalMs);
                }
                if (taskId == TaskID)
                {
                    _waiting = false;
                    Router.ResponseReady(this, CtapHidUtils.MakeCborResponse(CtapStatusCode.CTAP2_ERR_USER_ACTION_TIMEOUT, ChannelId), taskId);
                }
            });
        }

        protected void UpdateGetInfo(string getInfo, bool fromStore)
        {
            GetInfo = getInfo;
            Logger.Log.Debug($"GetInfo updated from the {(fromStore ? "store" : "key")}: {getInfo}");
        }

        /// <summary>
        /// Returns the reply, or a keepalive when the answer comes later through GetResponse.
        /// </summary>
        protected abstract CtapHid OnAuthenticatorCommandReceived(CtapHid request);

        /// <summary>
        /// The pending answer, or null while there is none yet.
        /// </summary>
        protected abstract CtapHid GetResponse();

        protected abstract void SendCancelToServer(CtapHid request);

        protected virtual void OnInitCommandRecived(CtapHid request)
        {
        }

        protected virtual CtapHid PreProcessIncomingRequest(CtapHid request)
        {
            return request;
        }
    }
}
