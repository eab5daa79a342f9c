/*
 * Decodes Base64 heading text and runs batch scripts from a Utils folder next to the program's
 * assembly. Each script runs hidden and is waited for, so the restart helpers finish their stop
 * script before the start script begins.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace ClientCli
{
    class Utils
    {
        private static string _currentDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Convert.FromBase64String throws FormatException on malformed input, and this method does
        /// not catch it.
        /// </summary>
        public static string Base64ToString(string base64EncodedString)
        {
            // Convert the Base64 string back to a byte array
            byte[] data = Convert.FromBase64String(base64EncodedString);

            // Convert the bytes back to plain text
            return System.Text.Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Blocks until the started process exits. The exit code is never read, so a script that
        /// runs but fails raises no error here.
        /// </summary>
        public static void StartProcess(string fileName)
        {
            // Set up the process start info
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                }
            };

            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Uses its own pair of stop and start scripts, run in that order.
        /// </summary>
        public static void RestartTagService()
        {
            StartProcess(_currentDir + "/Utils/stop-tag-service.bat");
            StartProcess(_currentDir + "/Utils/start-tag-service.bat");
        }

        public static void RestartService()
        {
            StartProcess(_currentDir + "/Utils/stop-service.bat");
            StartProcess(_currentDir + "/Utils/start-service.bat");
        }
    }
}
