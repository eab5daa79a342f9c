// Stand-in for the virtual FIDO HID driver. It serves the driver's two named pipes for one edition
// (argument AccessKey or PairingTool) and greets the service with 64 bytes of 1 on each, again after
// each service restart. Each CTAPHID message typed on standard input ("<channel hex> <command hex>
// <payload hex>") goes framed into 64-byte reports on the Tx pipe; each reply read from the Rx pipe
// is printed the same way, after "< ".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;

string edition = args.Length > 0 ? args[0] : "AccessKey";
NamedPipeServerStream tx = null;

// Serves one service connection at a time, and the next one after a service restart.
new Thread(() =>
{
    while (true)
    {
        using var input = new NamedPipeServerStream($"DaldaBex{edition}DriverPipeTx", PipeDirection.InOut);
        using var rx = new NamedPipeServerStream($"DaldaBex{edition}DriverPipeRx", PipeDirection.InOut);
        try
        {
            foreach (var pipe in new[] { input, rx })
            {
                pipe.WaitForConnection();
                pipe.Write(Enumerable.Repeat((byte)1, 64).ToArray());
                ReadReport(pipe);
            }
            tx = input;
            Console.WriteLine("connected");
            while (true)
            {
                byte[] report = ReadReport(rx);
                int length = (report[5] << 8) | report[6];
                var payload = new List<byte>(report.Skip(7).Take(length));
                while (payload.Count < length)
                {
                    payload.AddRange(ReadReport(rx).Skip(5).Take(length - payload.Count));
                }
                Console.WriteLine($"< {Convert.ToHexString(report, 0, 4)} {report[4]:X2} {Convert.ToHexString(payload.ToArray())}");
            }
        }
        catch (IOException)
        {
            tx = null;
            Console.WriteLine("disconnected");
        }
    }
}) { IsBackground = true }.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length < 2 || tx == null)
    {
        Console.WriteLine(tx == null ? "not connected" : "usage: <channel hex> <command hex> [payload hex]");
        continue;
    }
    byte[] channel = Convert.FromHexString(parts[0]);
    byte[] data = parts.Length > 2 ? Convert.FromHexString(parts[2]) : new byte[0];
    var report = new byte[64];
    channel.CopyTo(report, 0);
    report[4] = Convert.ToByte(parts[1], 16);
    report[5] = (byte)(data.Length >> 8);
    report[6] = (byte)data.Length;
    int sent = Math.Min(data.Length, 57);
    Array.Copy(data, 0, report, 7, sent);
    tx.Write(report);
    for (byte sequence = 0; sent < data.Length; sequence++)
    {
        report = new byte[64];
        channel.CopyTo(report, 0);
        report[4] = sequence;
        int count = Math.Min(data.Length - sent, 59);
        Array.Copy(data, sent, report, 5, count);
        sent += count;
        tx.Write(report);
    }
}

static byte[] ReadReport(Stream pipe)
{
    var report = new byte[64];
    pipe.ReadExactly(report);
    return report;
}
