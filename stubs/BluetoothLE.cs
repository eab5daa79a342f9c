// Stand-in for the BLE radio: the WinRT advertisement types that BluetoothHandler's Advertiser uses. There is
// no radio here, so the publisher only keeps what it would advertise and logs it.
using System;
using System.Collections.Generic;
using System.Text;
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        byte[] Bytes { get; }
    }

    public class DataWriter
    {
        private class Buffer : IBuffer
        {
            public byte[] Bytes { get; set; }
        }

        private readonly List<byte> _bytes = new List<byte>();

        public void WriteInt32(int value)
        {
            _bytes.AddRange(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        public uint WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            _bytes.AddRange(bytes);
            return (uint)bytes.Length;
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer { Bytes = _bytes.ToArray() };
            _bytes.Clear();
            return buffer;
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public class BluetoothLEAdvertisementPublisher
    {
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
        public bool IsAdvertising { get; private set; }

        /// <summary>
        /// Start only sets IsAdvertising and writes each manufacturer section to the console, so
        /// nothing is broadcast, unlike the WinRT publisher, which puts the advertisement on air.
        /// </summary>
        public void Start()
        {
            IsAdvertising = true;
            foreach (var data in Advertisement.ManufacturerData)
            {
                Console.WriteLine($"[BLE stand-in] advertising company 0x{data.CompanyId:X4}: {Convert.ToHexString(data.Data.Bytes)}");
            }
        }

        public void Stop()
        {
            IsAdvertising = false;
        }
    }
}
