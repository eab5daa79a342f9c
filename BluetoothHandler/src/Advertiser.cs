/*
 * Advertises a Bluetooth LE manufacturer-data payload for a limited time, and builds fresh random
 * content only when no advertisement is running. Start either extends the running watchdog or
 * builds a new payload, attaches it to the publisher and starts both. When the watchdog fires, it
 * stops the publisher and replaces it with a new one. Both paths take one lock because the timer
 * fires on a thread-pool thread and shares the publisher and the advertising flag with Start.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Timers;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage;
using Windows.Storage.Streams;
using Timer = System.Timers.Timer;

namespace BluetoothHandler
{
    public class Advertiser
    {
        private Timer _advertisingWatchDogTimer;
        private Timer _advertisingDataGeneratorTimer;
        public string advertisingDataHex;
        private bool _isAdvertising;
        private string _advertisingData;
        public BluetoothLEManufacturerData manufacturerData = new BluetoothLEManufacturerData();
        private BluetoothLEAdvertisementPublisher publisher = new BluetoothLEAdvertisementPublisher();
        private readonly object _lock = new object();

        public Advertiser()
        {
            _advertisingWatchDogTimer = new Timer();
            _advertisingDataGeneratorTimer = new Timer();
            _advertisingWatchDogTimer.Elapsed += OnAdvertisingTimeExceeded;
            _advertisingDataGeneratorTimer.Elapsed += _advertisingDataGeneratorTimerTimeout;
        }

        /// <summary>
        /// Ends the current advertisement. The new publisher means the next Start begins from an
        /// empty advertisement instead of reusing the stopped one.
        /// </summary>
        private void OnAdvertisingTimeExceeded(Object sender, EventArgs args)
        {
            lock (_lock)
            {
                _advertisingWatchDogTimer.Stop();
                publisher.Stop();
                _isAdvertising = false;
                publisher = new BluetoothLEAdvertisementPublisher();
            }
        }

        private void _advertisingDataGeneratorTimerTimeout(Object sender, EventArgs args)
        {
            _advertisingWatchDogTimer.Stop();
        }

        public void GenerateNewAdvertisingData()
        {
            // Six random bytes become 12 hex characters, so the payload is always 20 characters
            // long.
            _advertisingData = "LandeVan" + Utils.GenerateRandomData(6);
            var writer = new DataWriter();
            writer.WriteInt32(_advertisingData.Length);
            writer.WriteString(_advertisingData);
            
            var hex = new System.Text.StringBuilder(_advertisingData.Length);
            foreach (var b in System.Text.Encoding.Default.GetBytes(_advertisingData))
            {
                // Each payload byte becomes two lowercase hex digits, so advertisingDataHex is
                // twice as long as the encoded payload.
                hex.AppendFormat("{0:x2}", b);
            }
            advertisingDataHex = hex.ToString();
        }

        public void Start(ushort advertisingTimeMs)
        {
            lock (_lock)
            {
                // A call during an active advertisement only restarts the watchdog with the new
                // time and keeps the current payload.
                if (_isAdvertising)
                {
                    _advertisingWatchDogTimer.Stop();
                    // Timer.Interval rejects zero, so advertisingTimeMs must be at least 1; a
                    // ushort caps the run at 65535 ms.
                    _advertisingWatchDogTimer.Interval = advertisingTimeMs;
                    _advertisingWatchDogTimer.Start();
                }
                else
                {
                    publisher.Advertisement.ManufacturerData.Remove(manufacturerData);
                    manufacturerData = new BluetoothLEManufacturerData();

                    var writer = new DataWriter();
                    manufacturerData.CompanyId = 0x4944;
                    GenerateNewAdvertisingData();
                    // The advertised bytes are "1111" followed by the payload, while
                    // advertisingDataHex covers only the payload.
                    String advertData = "1111" + _advertisingData;
                    writer.WriteString(advertData);
                    manufacturerData.Data = writer.DetachBuffer();
                    publisher.Advertisement.ManufacturerData.Add(manufacturerData);

                    publisher.Start();
                    _isAdvertising = true;
                    _advertisingWatchDogTimer.Interval = advertisingTimeMs;
                    _advertisingWatchDogTimer.Start();
                }
            }
        }
    }
}
