using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

namespace Logger
{
    /// <summary>
    /// The programs' one log, over log4net: log4net.config beside the assembly when it is there,
    /// else the console, until SetConfig loads another file.
    /// </summary>
    public static class Log
    {
        private static readonly ILog s_log = LogManager.GetLogger(typeof(Log));

        static Log()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()));
            SetConfig("log4net.config");
        }

        /// <summary>
        /// Loads a log4net XML config; a relative name is looked up beside the assembly.
        /// </summary>
        public static void SetConfig(string configFile)
        {
            string path = Path.IsPathRooted(configFile) ? configFile
                : Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), configFile);
            if (File.Exists(path))
            {
                LogManager.GetRepository(Assembly.GetExecutingAssembly()).ResetConfiguration();
                XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetExecutingAssembly()), new FileInfo(path));
            }
        }

        public static void Info(string message) => s_log.Info(message);
        public static void Warn(string message) => s_log.Warn(message);
        public static void Error(string message) => s_log.Error(message);
        public static void Debug(string message) => s_log.Debug(message);
    }
}
