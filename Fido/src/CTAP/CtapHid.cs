using System;
using System.Collections.Generic;
using System.Linq;

namespace Fido.CTAP
{
    /// <summary>
    /// One CTAPHID message: channel, command and payload, framed into 64-byte HID reports (an
    /// initialization report, then continuation reports with sequence numbers).
    /// </summary>
    public class CtapHid
    {
        public const int ReportSize = 64;
        private const int InitDataSize = ReportSize - 7;
        private const int ContinuationDataSize = ReportSize - 5;

        public byte[] ChannelId { get; }
        public CtapHidCommands Command { get; }
        public byte[] Payload { get; private set; }

        private readonly int _length;
        private int _received;

        public bool IsComplete => _received >= _length;

        public CtapHid(byte[] channelId, CtapHidCommands command, byte[] payload)
        {
            ChannelId = channelId;
            Command = command;
            Payload = payload;
            _length = _received = payload.Length;
        }

        private CtapHid(byte[] initReport)
        {
            ChannelId = initReport.Take(4).ToArray();
            Command = (CtapHidCommands)initReport[4];
            _length = (initReport[5] << 8) | initReport[6];
            Payload = new byte[_length];
            _received = Math.Min(_length, InitDataSize);
            Array.Copy(initReport, 7, Payload, 0, _received);
        }

        /// <summary>
        /// Starts a message from its initialization report; continuation reports go to Append.
        /// </summary>
        public static CtapHid FromInitReport(byte[] report)
        {
            return new CtapHid(report);
        }

        /// <summary>
        /// Adds a continuation report of the same channel; returns whether the message is complete.
        /// </summary>
        public bool Append(byte[] report)
        {
            int count = Math.Min(_length - _received, ContinuationDataSize);
            Array.Copy(report, 5, Payload, _received, count);
            _received += count;
            return IsComplete;
        }

        public List<byte[]> ToReports()
        {
            var reports = new List<byte[]>();
            var report = new byte[ReportSize];
            ChannelId.CopyTo(report, 0);
            report[4] = (byte)Command;
            report[5] = (byte)(Payload.Length >> 8);
            report[6] = (byte)Payload.Length;
            int sent = Math.Min(Payload.Length, InitDataSize);
            Array.Copy(Payload, 0, report, 7, sent);
            reports.Add(report);

            for (byte sequence = 0; sent < Payload.Length; sequence++)
            {
                report = new byte[ReportSize];
                ChannelId.CopyTo(report, 0);
                report[4] = sequence;
                int count = Math.Min(Payload.Length - sent, ContinuationDataSize);
                Array.Copy(Payload, sent, report, 5, count);
                sent += count;
                reports.Add(report);
            }
            return reports;
        }

        /// <summary>
        /// The same message as a FIDO BLE frame; the commands map by name.
        /// </summary>
        public CtapBle ToFidoBle()
        {
            return new CtapBle(Enum.Parse<CtapBleCommands>(Command.ToString()), Payload);
        }

        public override string ToString()
        {
            return $"{BitConverter.ToString(ChannelId).Replace("-", "")} {Command} {BitConverter.ToString(Payload).Replace("-", "")}";
        }
    }
}
