using Logger;
using static Service.Constants;
using System;
using System.Reflection;
using Service.ServiceManager;

namespace Service
{
    public class Program
    {
        static void Main(string[] args)
        {
            Log.Info("DaldaBex AccessKey service started...");
            Log.Info($"DaldaBex AccessKey service v{Assembly.GetEntryAssembly().GetName().Version}");
            // Init must come before Start so the service name is set when the Router chooses its
            // key handler.
            // "SmartPhone" starts the PairingTool edition; no argument starts AccessKey.
            ServiceManager.Service.Init(args.Length > 0 ? Enum.Parse<SecurityKeyNames>(args[0]) : SecurityKeyNames.AccessKey);
            ServiceManager.Service.Start();
        }
    }
}
