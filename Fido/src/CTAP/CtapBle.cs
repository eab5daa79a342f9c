/*
 * Holds one FIDO BLE frame. It converts the frame to and from upper-case hex, and to a CtapHid
 * message whose command is matched by name.
 */
using System;

namespace Fido.CTAP
{
    /// <summary>
    /// One FIDO BLE frame: command, two length bytes, data. Its text form is upper-case hex.
    /// </summary>
    public class CtapBle
    {
        public CtapBleCommands Command { get; }
        public byte[] Data { get; }

        public CtapBle(CtapBleCommands command, byte[] data)
        {
            Command = command;
            Data = data;
        }

        public CtapBle(string hex)
        {
            byte[] frame = Convert.FromHexString(hex);
            Command = (CtapBleCommands)frame[0];
            // The length is big-endian in bytes 1 and 2. Hex 0100020A0B gives command 0x01 and
            // Data 0A 0B; any bytes after the declared length are dropped.
            Data = new byte[(frame[1] << 8) | frame[2]];
            Array.Copy(frame, 3, Data, 0, Data.Length);
        }

        public CtapHid ToFidoCtapHid(byte[] channelId)
        {
            return new CtapHid(channelId, Enum.Parse<CtapHidCommands>(Command.ToString()), Data);
        }

        public override string ToString()
        {
            // X4 writes the length as four hex digits, which is the two-byte field the hex
            // constructor reads back.
            return ((byte)Command).ToString("X2") + Data.Length.ToString("X4") + Convert.ToHexString(Data);
        }
    }
}
