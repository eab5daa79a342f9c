/*
 * Drives the pairing screen. It asks the server for a new QR code, renders it as an image, then
 * polls the server every 200 ms until the last paired device's PairedTime differs from the one
 * recorded on load. A found device is saved through ServiceManagerGrpcApi.UpdateDeviceInfo, and
 * the app moves on to CongratePage, or back if saving fails. Two System.Timers timers share the
 * work: the polling timer, started by ShowQR, and a 30 s expiry timer that stops polling and shows
 * a reload image. Timer callbacks run on pool threads, so UI changes go through Dispatcher.Invoke,
 * and polling ticks are serialised by a Mutex and the _isFound flag.
 */
using GrpcClients;
using Logger;
using QRCoder;
using ServerApi;
using ServerApi.SmartPhone;
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Timer = System.Timers.Timer;

namespace IxteVio.Pages
{
    public partial class PairingPage : Page
    {
        /// <summary>
        /// Baseline recorded by PageLoaded. If the server had no device then, it stays null, and
        /// the first device returned with a non-null PairedTime counts as new.
        /// </summary>
        private Device? lastDevice = null;
        /// <summary>
        /// At 200 ms per tick, one QR's 30000 ms lifetime allows up to 150 polls.
        /// </summary>
        private const UInt16 POOLING_THREAD_TIMEOUT_MS = 200;
        private const UInt16 RELOAD_QR_TIMEOUT_MS = 30000;

        /// <summary>
        /// Serialises Elapsed callbacks, because System.Timers.Timer can raise a new tick on
        /// another pool thread before the previous one ends. Each tick acquires and releases it on
        /// its own thread.
        /// </summary>
        private readonly Mutex _mutex;
        private Boolean _isFound;
        private Timer _poolingTimer;
        private Timer _qrExpiryTimer;

        public PairingPage()
        {
            MainWindow.PageChangedEventHandler += OnPageChanged;
            _mutex = new Mutex(false);

            InitializeComponent();

            // Both timers are only configured here; ShowQR starts them once a QR image is shown.
            _poolingTimer = new Timer();
            _poolingTimer.Elapsed += PoolingForPair;
            _poolingTimer.Interval = POOLING_THREAD_TIMEOUT_MS;

            _qrExpiryTimer = new Timer();
            _qrExpiryTimer.Elapsed += OnQrExpired;
            _qrExpiryTimer.Interval = RELOAD_QR_TIMEOUT_MS;
        }

        private void OnQrExpired(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Stops itself first so it fires once per shown QR. It then shows the reload image and
            // stops polling, so no pairing is looked for after the code expires.
            _qrExpiryTimer.Stop();
            ShowReloadBtn();
            _poolingTimer.Stop();
        }

        private void ShowReloadBtn()
        {
            ShowQR(null);
        }

        private void OnPageChanged(object sender, EventArgs args)
        {
            // Only the polling timer is stopped here.
            _poolingTimer.Stop();
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // -= first, so the constructor's subscription is not doubled.
            MainWindow.PageChangedEventHandler -= OnPageChanged;
            MainWindow.PageChangedEventHandler += OnPageChanged;
            // Server calls run on a thread-pool task. The baseline device is recorded before the
            // first QR is requested, so polling never compares against an unset baseline. On
            // failure both timers stop, an error box is shown and the app returns to MainPage
            // without requesting a QR.
            Task.Run(() =>
            {
                //get last connected device id
                try
                {
                    var url = "https://pairing-api.example/v2";
                    var serverApi = new ServerApi.SmartPhone.SmartPhoneApi(url, Global.Config.Token, false, Service.Utilities.Utils.GetProxy());
                    // When Global.Config.Dev is set, its ServerAddress replaces the default
                    // server; PoolingForPair and UpdateQR repeat the same choice.
                    if (Global.Config.Dev != null)
                    {
                        serverApi = new ServerApi.SmartPhone.SmartPhoneApi(Global.Config.Dev.ServerAddress, Global.Config.Token, false, Service.Utilities.Utils.GetProxy());
                    }
                    lastDevice = serverApi.GetLastPairedDevice();
                    Log.Info($"[PairingPage.PageLoaded] Last paired device is: {lastDevice}");
                }
                catch (Exception exp)
                {
                    Log.Error("[PairingPage.PageLoaded] Can't get paired device " + exp.Message);
                    Log.Error("Stacktrace :\n " + exp.StackTrace);
                    _poolingTimer.Stop();
                    _qrExpiryTimer.Stop();
                    MessageBox.Show("Something went wrong!\nPlease check your connection and try again in a few seconds.", "Evvovia Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);
                    MainWindow.GoToPage("/Pages/MainPage.xaml");
                    return;
                }

                ReloadQRImage();
            });
        }

        private void PageUnloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.PageChangedEventHandler -= OnPageChanged;
        }

        private void PoolingForPair(Object source, System.Timers.ElapsedEventArgs e)
        {
            _mutex.WaitOne();
            // Ends polling once a device was found, or once MainWindow's ToString no longer
            // reports PairingPage as the shown content. The mutex is released before returning.
            if (_isFound || MainWindow.Instance.ToString()!= "IxteVio.MainWindow: Pages/PairingPage.xaml")
            {
                _mutex.ReleaseMutex();
                _poolingTimer.Stop();
                return;
            }

            Logger.Log.Debug($"Pooling for paired device...");

            try
            {
                var url = "https://pairing-api.example/v2";
                var serverApi = new ServerApi.SmartPhone.SmartPhoneApi(url, Global.Config.Token, false, Service.Utilities.Utils.GetProxy());
                if (Global.Config.Dev != null)
                {
                    serverApi = new ServerApi.SmartPhone.SmartPhoneApi(Global.Config.Dev.ServerAddress, Global.Config.Token, false, Service.Utilities.Utils.GetProxy());
                }

                var device = serverApi.GetLastPairedDevice();
                // For example, lastDevice.PairedTime T1 at load and a reply with T2 means a new
                // pairing; a reply with T1 again means nothing changed, and polling continues.
                if (device != null && device?.PairedTime != lastDevice?.PairedTime)
                {
                    // PairedAt is the local time at detection, not the server's PairedTime.
                    PairSuccessed(new ServiceManagerGRPC.Device()
                    {
                        DeviceID = device?.Id,
                        Model = device?.Model,
                        PairedAt = DateTime.Now.ToString(),
                        Name = device?.Name
                    });
                    _poolingTimer.Stop();
                    // Set while the mutex is still held, so any tick already waiting sees it and
                    // returns.
                    _isFound = true;
                }
            }
            catch (Exception exp)
            {
                // The error is only logged; the timer keeps running and the next tick retries.
                Log.Error("[PairingPage.PoolingForPair] Error while checking paired device " + exp.Message);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        private void PairSuccessed(ServiceManagerGRPC.Device device)
        {
            // Runs on the timer's pool thread while the mutex is held. The back history is cleared
            // afterwards on both outcomes.
            var response = ServiceManagerGrpcApi.UpdateDeviceInfo(device);
            if (!response.success)
            {
                MainWindow.ShowWarn("Pairing error", "Can't save the new device information.");
                MainWindow.GoBack();
            }
            else
            {
                MainWindow.GoToPage("/Pages/CongratePage.xaml");
            }

            MainWindow.ClearBackHistory();

            _poolingTimer.Stop();
        }

        private void ShowLoading()
        {
            Dispatcher.Invoke(() =>
            {
                QRCodeGif.Visibility = Visibility.Visible;
                QRCodeImage.Visibility = Visibility.Hidden;
                reloadBtn.IsEnabled = false;
            });
        }

        /// <summary>
        /// Picks the server and switches the UI to the loading GIF before calling GetNewQrCode
        /// synchronously; its callers run it on a thread-pool task.
        /// </summary>
        private String UpdateQR()
        {
            var url = "https://pairing-api.example/v2";
            var serverApi = new ServerApi.SmartPhone.SmartPhoneApi(url, Global.Config.Token, false, Service.Utilities.Utils.GetProxy());
            if (Global.Config.Dev != null)
            {
                serverApi = new ServerApi.SmartPhone.SmartPhoneApi(Global.Config.Dev.ServerAddress, Global.Config.Token, false, Service.Utilities.Utils.GetProxy());
            }

            ShowLoading();
            return serverApi.GetNewQrCode();
        }

        /// <summary>
        /// A null link returns null, which ShowQR shows as the reload image. The code uses ECC
        /// level Q at 20 pixels per module. OnLoad caching and Freeze read the bitmap fully before
        /// the MemoryStream is disposed and let it pass to the UI thread.
        /// </summary>
        private BitmapImage? MakeQRImage(String qrLink)
        {
            var qrGenerator = new QRCodeGenerator();
            if (qrLink == null)
            {
                return null;
            }
            var qrCodeData = qrGenerator.CreateQrCode(qrLink, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);
            var qrCodeImage = qrCode.GetGraphic(20);
            using MemoryStream memory = new MemoryStream();
            qrCodeImage.Save(memory, ImageFormat.Png);
            memory.Position = 0;

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memory;
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.Freeze();

            return bitmapImage;
        }

        private void ShowQR(BitmapImage image)
        {
            Dispatcher.Invoke(() =>
            {
                // A null image shows the reload picture and enables the reload button; no timer is
                // started for it.
                if (image == null)
                {
                    QRCodeImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/IxteVio;component/Resources/refresh2.png"));
                    reloadBtn.IsEnabled = true;
                }
                else
                {
                    QRCodeImage.Source = image;
                    reloadBtn.IsEnabled = false;
                    // Starts the expiry countdown. Stop followed by Start restarts polling with a
                    // fresh 200 ms interval.
                    _qrExpiryTimer.Start();
                    _poolingTimer.Stop();
                    _poolingTimer.Start();
                }
                QRCodeImage.Visibility = Visibility.Visible;
                QRCodeGif.Visibility = Visibility.Collapsed;
            });
        }

        private void ReloadQRImage()
        {
            try
            {
                // Any exception from the server call or from rendering falls back to the reload
                // image in the catch.
                var qrUrl = UpdateQR();
                var qrImage = MakeQRImage(qrUrl);
                ShowQR(qrImage);
            }
            catch (Exception exp)
            {
                Log.Error("[PairingPage.ReloadQRImage] Can't get a new QR code " + exp.Message);
                ShowReloadBtn();
            }
        }

        private void ReloadQrBtnClick(object sender, RoutedEventArgs e)
        {
            // Shows the indicator GIF at once, then fetches a new QR in the background. The reload
            // button stays disabled until ShowQR re-enables it on a failure.
            Dispatcher.Invoke(() =>
            {
                QRCodeImage.Source = new BitmapImage(new Uri(@"pack://application:,,,/IxteVio;component/Resources/indicator.gif"));
                reloadBtn.IsEnabled = false;
            });

            Task.Run(() =>
            {
                ReloadQRImage();
            });
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            // Both timers are stopped before leaving, so no tick or expiry acts on this page after
            // navigation.
            _poolingTimer.Stop();
            _qrExpiryTimer.Stop();
            MainWindow.GoToPage("/Pages/MainPage.xaml");
        }
    }
}
