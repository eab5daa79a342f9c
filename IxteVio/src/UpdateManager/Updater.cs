/*
 * Checks the server for a newer release and installs it. HasNewer compares the server's version
 * string with this assembly's version. Download asks the server API to fetch the latest build, and
 * Install then launches setup.exe from the application directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace IxteVio.UpdateManager
{
    public static class Updater
    {
        public static bool HasNewer()
        {
            string serverLastVersion = ServerApi.SmartPhone.SmartPhoneApi.GetLastVersion();
            Version serverVersion = new Version(serverLastVersion);
            Version currentVersion = new Version(Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Logger.Log.Debug(string.Format("{0}, {1}\t{2}", currentVersion, serverVersion, currentVersion.CompareTo(serverVersion)));
            // Version compares numerically, component by component, so server 1.10.0 beats current
            // 1.9.0 and CompareTo is positive; equal versions give 0 and no update.
            return serverVersion.CompareTo(currentVersion) > 0;
        }
        public static void Download()
        {
            ServerApi.SmartPhone.SmartPhoneApi.DownloadLatestVersion();
        }
        public static void Install()
        {
            var setupBin = "setup.exe";
            var path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Throws when setup.exe is missing beside the assembly.
            if (!File.Exists(Path.Combine(path, setupBin)))
                throw new Exception($"File {setupBin} not found!");

            using Process cmd = new Process();
            cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            cmd.StartInfo.RedirectStandardInput = true;
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.WorkingDirectory = path;
            cmd.StartInfo.FileName = "cmd.exe";
            cmd.StartInfo.Arguments = "/c " + setupBin;
            // Starts cmd /c setup.exe hidden in that directory and returns without waiting for it
            // to finish.
            cmd.Start();
        }
    }
}
