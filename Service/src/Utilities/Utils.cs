/*
 * Static helpers: hex and byte conversion, sub-arrays, fixed-size big-endian integers, the
 * assembly version, an internet reachability check, epoch time conversion, proxy settings from the
 * config, and tracking of the PC name in a file beside the assembly. IsConnectedToInternet takes
 * its answer from the config's dev setting, otherwise pings a host when no proxy is configured, or
 * makes an HTTP request through the proxy.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;

using Service.Configuration;

namespace Service.Utilities
{
    public class Utils
    {
        /// <summary>
        /// Two hex characters per byte; an odd length gets a trailing '0', so "abc" becomes {0xab,
        /// 0xc0}. Null or empty gives an empty array, and non-hex characters make Convert.ToByte
        /// throw.
        /// </summary>
        public static byte[] StringToByteArray(string strByteArray)
        {
            if (string.IsNullOrEmpty(strByteArray))
            {
                return new byte[0];
            }

            byte[] bArray = new byte[strByteArray.Length / 2];
            if (strByteArray.Length % 2 != 0)
            {
                bArray = new byte[strByteArray.Length / 2 + 1];
                strByteArray = strByteArray + "0";
            }

            for (int i = 0; i < strByteArray.Length; i += 2)
                bArray[i / 2] = Convert.ToByte(strByteArray.Substring(i, 2), 16);

            return bArray;
        }

        public static string ByteArrayToString(byte[] byteArray)
        {
            // Lowercase two-digit hex per byte: {0xAB, 0x01} gives "ab01".
            StringBuilder sb = new StringBuilder(byteArray.Length * 2);
            foreach (byte b in byteArray)
                sb.AppendFormat("{0:x2}", b);
            return sb.ToString();
        }

        public static byte[] GetSubArray(byte[] arr, int beginIdx, int endIdx)
        {
            // endIdx is exclusive: (arr, 2, 5) returns the 3 bytes arr[2], arr[3] and arr[4].
            int newLength = endIdx - beginIdx;
            byte[] newArray = new byte[newLength];

            Array.Copy(arr, beginIdx, newArray, 0, newLength);

            return newArray;
        }

        //  Reurns Current AccessKey Version
        public static string GetApplicationVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        // padds an int to a bytearray of given size
        public static byte[] IntegerToByteArray(int input, int outputSize)
        {
            // Big-endian, zero-padded on the left: (258, 4) gives {0, 0, 1, 2}. Zero or a negative
            // input gives all zeros. A value needing more than outputSize bytes drives i below 0
            // and throws.
            byte[] tempbuffer = new byte[outputSize];

            int i = outputSize - 1;
            while (input > 0)
            {
                tempbuffer[i] = (byte)(input & 0xFF);
                input = input >> 8;
                i--;
            }

            return tempbuffer;
        }

        // sends a ping
        public static bool IsConnectedToInternet()
        {
            // The config is read anew on every call, which the monitor makes every 4 s.
            Config config = Config.Load();
            Config.ProxyConfig proxyConfig = config.Proxy;
            // dev-mode -o: "offline" and "online" give the answer; "auto" or none checks.
            if (config.Dev?.Offline == "offline" || config.Dev?.Offline == "online")
            {
                return config.Dev.Offline == "online";
            }
            IWebProxy webProxy = null;

            if(proxyConfig != null)
            {
                webProxy = ServerApi.Utilities.Utils.GetProxy(
                    new ServerApi.ProxyConfig() { 
                        Source = proxyConfig.Source, 
                        Host = proxyConfig.Host,
                        Port = proxyConfig.Port,
                        Username = proxyConfig.Username,
                        Password = proxyConfig.Password
                    }
                );
            }
            

            try
            {
                // Without a proxy, one ping with a 32-byte payload and a 3.5 s timeout decides.
                // The host comes from an environment variable if set, otherwise from the default.
                if(proxyConfig == null)
                {
                    using Ping ping = new Ping();
                    string destination = Environment.GetEnvironmentVariable("DALDABEX_PING_DESTINATION") ?? "8.8.8.8";
                    byte[] buffer = new byte[32];
                    int timeout = 3500;
                    PingOptions pingOptions = new PingOptions();

                    PingReply reply = ping.Send(destination, timeout, buffer, pingOptions);

                    if(reply.Status == IPStatus.Success)
                    {
                        return true;
                    } 

                    return false;
                } else
                {
                    // With a proxy, any HTTP response counts as connected. GetResponse throws on
                    // error status codes and timeouts after 10 s, which the catch turns into
                    // false.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://daldabex.com");
                    if (webProxy != null)
                    {
                        req.Proxy = webProxy;
                    }
                    req.KeepAlive = false;
                    req.Timeout = 10000;
                    using (var response = (HttpWebResponse)req.GetResponse())
                    {
                        return true;
                    }
                }
                
            }
            catch
            {
                // Any failure, including a ping to an unresolvable host, is reported as offline
                // rather than thrown.
                return false;
            }
        }

        public static DateTime MillisecondsToDateTime(string ms)
        {
            // Milliseconds after the Unix epoch, parsed as a double; "1000" gives one second past
            // the epoch. The result has an unspecified DateTimeKind, and non-numeric input throws.
            return new DateTime(1970, 1, 1).AddMilliseconds(double.Parse(ms));
        }

        public static ServerApi.ProxyConfig GetProxy()
        {
            Config config = Config.Load();
            if(config != null && config.Proxy != null)
            {
                return new ServerApi.ProxyConfig()
                {
                    Source = config.Proxy.Source,
                    Host = config.Proxy.Host,
                    Port = config.Proxy.Port,
                    Username = config.Proxy.Username,
                    Password = config.Proxy.Password
                };
            } else
            {
                // Null when the config can't be loaded or has no proxy section.
                return null;
            }
        }

        /// <summary>
        /// True when this PC's name differs from the one last sent to the server, which is kept in
        /// pcname.txt beside the config; a PC that never sent its name counts as changed.
        /// </summary>
        public static bool IsPcNameChanged()
        {
            string file = GetPcNameFileLocation();
            // The comparison is an exact, case-sensitive string match with the file's whole
            // content.
            return !System.IO.File.Exists(file) || System.IO.File.ReadAllText(file) != Environment.MachineName;
        }

        /// <summary>
        /// Sends this PC's name to the server the config points at, and keeps it once the server took it.
        /// </summary>
        public static void SendPcNameToServer()
        {
            if (ServerApi.SmartPhone.SmartPhoneApi.SendPcName(Environment.MachineName))
            {
                // The file is written only after the server accepts the name, so after a failed
                // send IsPcNameChanged stays true and the name is sent again later.
                System.IO.File.WriteAllText(GetPcNameFileLocation(), Environment.MachineName);
            }
        }

        private static string GetPcNameFileLocation()
        {
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "pcname.txt");
        }
    }
}
