using System;
using LanraLix;
using Logger;
using Fido.CTAP;
using ServerApi.AccessKey;
using Service.Configuration;
using Service.Event;
using static Service.Constants;

namespace Service.ServiceManager
{
    /// <summary>
    /// The running service: its kind, its config, the gRPC ServiceManager, the router and the
    /// driver link.
    /// </summary>
    public static class Service
    {
        public const string ReleaseServerAddress = "https://api.server.example/v2";

        public static Config GlobalConfig { get; set; }
        public static SecurityKeyNames Name { get; private set; }
        public static DriverApi Driver { get; private set; }

        /// <summary>
        /// The dev-mode address when one is set, else the release server.
        /// </summary>
        public static string ServerAddress => GlobalConfig.Dev == null ? ReleaseServerAddress : GlobalConfig.Dev.ServerAddress;

        public static void Init(SecurityKeyNames name)
        {
            Name = name;
            Driver = new DriverApi(name == SecurityKeyNames.SmartPhone ? LanraLix.Constants.DriverName.PairingTool : LanraLix.Constants.DriverName.AccessKey);
        }

        /// <summary>
        /// Loads the config, registers the app once, serves gRPC, then links the router to the
        /// driver and serves its requests until the process is stopped.
        /// </summary>
        public static void Start()
        {
            GlobalConfig = Config.Load();
            if (string.IsNullOrEmpty(GlobalConfig.AppID))
            {
                Register();
            }
            ServiceManagerGrpcService.Host(Name == SecurityKeyNames.SmartPhone ? GrpcPorts.SmartPhone : GrpcPorts.AccessKey);
            Router.Init();
            Router.OnDataReady += (sender, e) =>
            {
                foreach (byte[] report in e.Response.ToReports())
                {
                    Driver.WriteBytes(report);
                }
            };
            Driver.Connect();
            while (true)
            {
                try
                {
                    CtapHid request = CtapHid.FromInitReport(Driver.ReadBytes());
                    while (!request.IsComplete)
                    {
                        request.Append(Driver.ReadBytes());
                    }
                    Router.RequestReceived(null, new RequestReceivedFromDriverEventArgs(request, Name));
                }
                catch (Exception e)
                {
                    Log.Error($"Driver link lost: {e.Message}");
                    Driver.Reconnect();
                }
            }
        }

        /// <summary>
        /// Takes the AppID, token and server public key that the server hands a new install.
        /// </summary>
        private static void Register()
        {
            try
            {
                InitResponse init = new AccessKeyApi(ServerAddress, null, null, Utilities.Utils.GetProxy()).Init();
                GlobalConfig.AppID = init.AppID;
                GlobalConfig.Token = init.Token;
                GlobalConfig.ServerPublicKey = init.PublicKey;
                GlobalConfig.Save();
                Log.Info($"Registered with the server: {GlobalConfig.AppID}");
            }
            catch (Exception e)
            {
                Log.Error($"Could not register with the server: {e.Message}");
            }
        }
    }
}
