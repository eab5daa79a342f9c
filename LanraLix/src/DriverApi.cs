/*
 * Manages one virtual driver device and a pair of named pipes to it. Connect waits for both pipe
 * endpoints to appear, then opens each one, expects a 64-byte all-ones greeting and answers with
 * the same. On any failure it closes both pipes, reinstalls or disables and re-enables the device,
 * and tries again with no limit. Once connected, ReadBytes takes data from the Tx pipe and
 * WriteBytes sends to the Rx pipe. Device management runs devcon.exe and batch scripts through
 * cmd.exe in the driver folder, and judges success by searching their console output.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.IO;
using System.IO.Pipes;

namespace LanraLix
{
    public class DriverApi
    {
        /// <summary>
        /// Opened on TxPipeName and read by ReadBytes, while _outputPipe is opened on RxPipeName
        /// and written by WriteBytes. Both stay null until Connect and are replaced on each Connect
        /// pass.
        /// </summary>
        private Pipe _inputPipe;
        private Pipe _outputPipe;

        /// <summary>
        /// Fixed at construction; every name property below maps it to its strings.
        /// </summary>
        public readonly Constants.DriverName Name;

        public string TxPipeName
        {
            get
            {
                switch (Name)
                {
                    case Constants.DriverName.PairingTool:
                        return Constants.PipeNames.PairingTool.TxPipeName;
                    default:
                        return Constants.PipeNames.AccessKey.TxPipeName;
                }
            }
        }

        public string RxPipeName
        {
            get
            {
                switch (Name)
                {
                    case Constants.DriverName.PairingTool:
                        return Constants.PipeNames.PairingTool.RxPipeName;
                    default:
                        return Constants.PipeNames.AccessKey.RxPipeName;
                }
            }
        }

        public string DriverStringRoot
        {
            get
            {
                switch (Name)
                {
                    case Constants.DriverName.PairingTool:
                        return Constants.DriverStringRoot.PairingTool;
                    default:
                        return Constants.DriverStringRoot.AccessKey;
                }
            }
        }

        public string DriverStringName
        {
            get
            {
                switch (Name)
                {
                    case Constants.DriverName.PairingTool:
                        return Constants.DriverStringName.PairingTool;
                    default:
                        return Constants.DriverStringName.AccessKey;
                }
            }
        }

        public string DriverInfoFileName
        {
            get
            {
                switch (Name)
                {
                    case Constants.DriverName.PairingTool:
                        return Constants.DriverInfoFileName.PairingTool;
                    default:
                        return Constants.DriverInfoFileName.AccessKey;
                }
            }
        }

        public DriverApi(Constants.DriverName driverName = Constants.DriverName.PairingTool)
        {
            Name = driverName;
        }

        public void Connect()
        {
            // Sixty-four bytes of 1, the same greeting Pipe.Connect expects to read, sent back on
            // each pipe as the reply.
            var initBuffer = Enumerable.Repeat((byte)1, 64).ToArray();
            var reconnect = false;

            while (true)
            {
                // Skipped on the first pass. After a failure the device is installed if devcon no
                // longer lists it; otherwise it is disabled and re-enabled with a 3-second gap.
                if (reconnect)
                {
                    // The failed pass's pipes are closed before both are rebuilt below.
                    _inputPipe.Close();
                    _outputPipe.Close();

                    if (!IsInstalled())
                    {
                        Install();
                    }
                    else
                    {
                        Disable();
                        Thread.Sleep(3000);
                        Enable();
                    }

                    reconnect = false;
                }

                Logger.Log.Info("Waiting for driver...");
                // Blocks until both pipe endpoints exist, possibly installing the device while it
                // waits.
                WaitForDriver();
                Logger.Log.Info("Driver found!");

                Logger.Log.Info("Connecting to driver...");

                // Initialize pipes
                _inputPipe = new Pipe(TxPipeName, PipeDirection.InOut);
                _outputPipe = new Pipe(RxPipeName, PipeDirection.InOut);

                // Connect to Input Pipe
                try
                {
                    // Returns false when the 64-byte greeting is not all ones. A 5000 ms timeout
                    // throws TimeoutException and lands in the catch below. Either way the loop
                    // restarts with a reset.
                    if (!_inputPipe.Connect(5000))
                    {
                        Logger.Log.Error("Could not connect to the Input Pipe.\nReconnecting to the driver...");
                        reconnect = true;
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Something went wrong in connecting to Input Pipe. Error: " + ex.Message);
                    reconnect = true;
                    continue;
                }

                // Write to Input Pipe
                try
                {
                    // The input pipe is fully greeted before the output pipe is opened, so the two
                    // handshakes happen in this order.
                    _inputPipe.Write(initBuffer);
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Something went wrong in writing init response to Input Pipe. Error: " + ex.Message);
                    reconnect = true;
                    continue;
                }

                // Connect to Output Pipe
                try
                {
                    if (!_outputPipe.Connect(5000))
                    {
                        Logger.Log.Error("Could not connect to the Output Pipe.\nReconnecting to the driver...");
                        reconnect = true;
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Something went wrong in connecting to Output Pipe. Error: " + ex.Message);
                    reconnect = true;
                    continue;
                }

                // Write to Output Pipe
                try
                {
                    _outputPipe.Write(initBuffer);
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Something went wrong in writing init response to Output Pipe. Error: " + ex.Message);
                    reconnect = true;
                    continue;
                }

                // Reached only when both handshakes succeed; with no retry limit, Connect can
                // block indefinitely.
                break; // Connection successful
            }

            Logger.Log.Info("Driver connected.");
        }

        /// <summary>
        /// Always returns true. Pipe.Close checks its own handle, but these fields must have been
        /// set by Connect first.
        /// </summary>
        public bool Disconnect()
        {
            _inputPipe.Close();
            _outputPipe.Close();
            return true;
        }

        /// <summary>
        /// Closes both pipes and runs the whole Connect loop again, including the wait for the
        /// driver.
        /// </summary>
        public void Reconnect()
        {
            Disconnect();
            Connect();
        }

        /// <summary>
        /// Blocks until the buffer holds at least one nonzero byte, reading again into the same
        /// buffer while it is all zeros. A 64-byte packet of zeros is therefore never returned.
        /// Throws when the pipe reports disconnected or a read returns no bytes.
        /// </summary>
        public byte[] ReadBytes(ushort bufferSize = 64)
        {
            byte[] buffer = new byte[bufferSize];

            // Any nonzero byte ends the loop, so no nonzero data is ever overwritten by a later
            // read.
            while (buffer.All(b => b == 0))
            {
                if (!_inputPipe.IsConnected)
                {
                    throw new Exception("[DriverApi.ReadBytes] Pipe is not connected");
                }

                // A short read leaves the rest of the buffer zero; no bytes at all means the driver
                // closed its end, which IsConnected does not show on every platform.
                if (_inputPipe.Read(bufferSize, buffer) == 0)
                {
                    throw new Exception("[DriverApi.ReadBytes] Pipe is not connected");
                }
            }

            return buffer;
        }

        public void WriteBytes(byte[] buffer)
        {
            // Sends the whole array in one call with no length check or framing; Connect must have
            // opened the output pipe.
            _outputPipe.Write(buffer);
        }

        /// <summary>
        /// Polls every 100 ms until both pipe paths exist. After more than 500 polls it resets the
        /// count and installs the device if devcon no longer lists it. There is no upper bound on
        /// the wait.
        /// </summary>
        public void WaitForDriver()
        {
            int counter = 0;

            while (!File.Exists(PipePath(TxPipeName)) || !File.Exists(PipePath(RxPipeName)))
            {
                Thread.Sleep(100);
                counter += 1;

                if (counter > 500) // 50 seconds
                {
                    counter = 0;
                    if (!IsInstalled())
                    {
                        Install();
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        /// <summary>
        /// Where a pipe's server end shows in the file system: \\.\pipe\ on Windows, a socket
        /// named CoreFxPipe_ in the temp folder elsewhere.
        /// </summary>
        private static string PipePath(string pipeName)
        {
            return OperatingSystem.IsWindows() ? $"\\\\.\\pipe\\{pipeName}" : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }

        /// <summary>
        /// Tries up to 10 times, 3 seconds apart, and stops at the first run whose output contains
        /// the success phrase. After 10 failures it only logs an error and returns normally, so
        /// callers are not told.
        /// </summary>
        private void Install()
        {
            var attempt = 0;

            Logger.Log.Info("Installing the driver...");
            while (attempt < 10)
            {
                if (RunDriverInstaller().Contains("Drivers installed successfully"))
                {
                    Logger.Log.Info("Successfully installed the driver");
                    break;
                }
                else
                {
                    Logger.Log.Error("Driver installation failed. Retrying...");
                    attempt += 1;
                    Thread.Sleep(3000);
                }
            }

            // Only true when every attempt failed, since a success breaks out with attempt below
            // 10.
            if (attempt >= 10)
            {
                Logger.Log.Error("Driver installation failed after multiple attempts.");
            }
        }

        /// <summary>
        /// Runs cmd.exe three times through one Process object. The first run removes the device,
        /// the second repeats the remove command with its output captured, and the third installs
        /// the device. The returned text joins the outputs of the second and third runs for Install
        /// to search.
        /// </summary>
        private string RunDriverInstaller()
        {
        var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    WorkingDirectory = Constants.DriverScriptsPath,
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.StartInfo.Arguments = $"/c devcon.exe remove {DriverStringRoot}";
            process.Start();
            process.WaitForExit();
            process.Close();

            process.Start();
            process.WaitForExit();
            var result = process.StandardOutput.ReadToEnd();
            process.Close();

            // For PairingTool this runs: devcon.exe install pairingtoolfidovhid.inf
            // root\PairingToolFidoVhid, resolved in the driver folder.
            process.StartInfo.Arguments = $"/c devcon.exe install {DriverInfoFileName} {DriverStringRoot}";
            process.Start();
            process.WaitForExit();
            result += process.StandardOutput.ReadToEnd();
            process.Close();

            return result;
        }

        /// <summary>
        /// Counts the device as installed when devcon status output contains its description
        /// string. ReadToEnd returns only at end of output, so the whole status text is searched.
        /// </summary>
        private bool IsInstalled()
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    WorkingDirectory = Constants.DriverScriptsPath,
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = $"/c devcon.exe status {DriverStringRoot}",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            process.EnableRaisingEvents = true;

            return process.StandardOutput.ReadToEnd().Contains(DriverStringName);
        }

        /// <summary>
        /// Returns false only when the status output contains Device is disabled. A missing
        /// description string triggers Install, but the method still returns true in that run.
        /// </summary>
        public bool IsEnable()
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    WorkingDirectory = Constants.DriverScriptsPath,
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = $"/c devcon.exe status {DriverStringRoot}",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            process.EnableRaisingEvents = true;
            var output = process.StandardOutput.ReadToEnd();

            var isEnabled = true;

            if (output.Contains("Device is disabled"))
            {
                isEnabled = false;
            }

            if (!output.Contains(DriverStringName))
            {
                Logger.Log.Error("Driver is not installed or something else happened.");
                Install();
            }

            return isEnabled;
        }

        /// <summary>
        /// Runs a batch script from the driver folder with the device root id as its argument and
        /// waits for it to exit.
        /// </summary>
        private void RunDriverScript(string scriptName)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    WorkingDirectory = Constants.DriverScriptsPath,
                    FileName = "cmd.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = $"/c {scriptName} {DriverStringRoot}",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            process.EnableRaisingEvents = true;
            process.WaitForExit();
            process.Close();
        }

        /// <summary>
        /// Queries status once with no retry, so a device that is slow to change state reports
        /// failure.
        /// </summary>
        private bool IsDriverStatusChanged(bool desiredStatus)
        {
            return (IsEnable() == desiredStatus);
        }

        /// <summary>
        /// True when status shows the disabled phrase right after the script finishes.
        /// </summary>
        public bool Disable()
        {
            RunDriverScript(Constants.DriverScript.DisableDriver);
            return IsDriverStatusChanged(false);
        }

        /// <summary>
        /// True whenever status lacks the disabled phrase, which also holds when the device was
        /// missing and IsEnable reinstalled it.
        /// </summary>
        public bool Enable()
        {
            RunDriverScript(Constants.DriverScript.EnableDriver);
            return IsDriverStatusChanged(true);
        }
    }
}
