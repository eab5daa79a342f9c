/*
 * Holds the application-wide state for the client and the main window that shows it. Global is a
 * singleton reached through static members. Init pulls the config from the service manager over
 * gRPC and walks through driver, internet, update, login and pairing checks, setting Status as it
 * goes. Login, Logout, EnableDriver and DisableDriver change that state later. Each Status or
 * Config assignment fires a static event for listeners. MainWindow offers static helpers that
 * marshal navigation and dialogs onto the UI thread through Dispatcher.Invoke, so other code can
 * call them from other threads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
namespace IxteVio
{
    /// <summary>
    /// Static facade over one private instance; Init must run before any other member, because the
    /// Status, Config and UserName accessors dereference s_instance.
    /// </summary>
    public class Global
    {
        private ApplicationStatus _status;
        private GrpcClients.ServiceManagerConfig _config;
        private string _loggedInUserName;
        private static Global s_instance;
        /// <summary>
        /// When true, Logout throws and DisableDriver skips it, so this window does not disable
        /// OBR.
        /// </summary>
        public static bool LaunchedAsSecondWindow { get; set; } = false;
        public static ApplicationStatus Status
        {
            get => s_instance._status;
            // Every assignment raises ApplicationStatusChangedEventHandler with null sender and
            // args, even when the value is unchanged; WaitForLogin closes on any such call.
            set
            {
                s_instance._status = value;
                ApplicationStatusChangedEventHandler?.Invoke(null, null);
            }
        }

        public static string UserName { get => s_instance._loggedInUserName; set => s_instance._loggedInUserName = value; }
        public static GrpcClients.ServiceManagerConfig Config
        {
            get => s_instance._config;
            // Every assignment raises GlobalConfigChangedEventHandler with null sender and args,
            // including the reloads inside Init, Login and Logout.
            set
            {
                s_instance._config = value;
                GlobalConfigChangedEventHandler?.Invoke(null, null);
            }
        }
        /// <summary>
        /// Refused while the driver is deactivated. Status is set last, after the username and the
        /// refreshed config, so status listeners already see the new login state.
        /// </summary>
        public static void Login(string accessToken,string refreshToken,string username)
        {
            if (Status == ApplicationStatus.Deactive)
                throw new Exception("You Cannot login when Pairing Tool is disabled.");
            
            UserName = username;
            GrpcClients.ServiceManagerGrpcApi.EnableOBR(accessToken,username);
            Config = GrpcClients.ServiceManagerGrpcApi.GetConfig();
            Status = ApplicationStatus.ObrReady;
        }
        /// <summary>
        /// Disables OBR on the service, reloads the config and returns to Active; refuses when this
        /// is a second window.
        /// </summary>
        public static void Logout()
        {
            if (LaunchedAsSecondWindow)
                throw new Exception("No need for logout, launched as second window.");
            GrpcClients.ServiceManagerGrpcApi.DisableOBR();
            Config = GrpcClients.ServiceManagerGrpcApi.GetConfig();
            Status = ApplicationStatus.Active;
        }

        /// <summary>
        /// Instance field, so the update check in Init runs only on the first call, even though
        /// UpdateConfig runs Init again.
        /// </summary>
        private bool _isFirstRun = true;
        private Global()
        {
            _status = ApplicationStatus.Connecting;
        }


        /// <summary>
        /// Checks run in order and stop at the first that decides the state. A disabled driver
        /// gives Deactive and returns, no internet gives NoInternet and throws, and an existing OBR
        /// login gives ObrReady. Otherwise the paired device is checked and the status ends as
        /// Active, even when the pairing page was opened.
        /// </summary>
        public static void Init()
        {
            
            // Creates the singleton only once; later calls reuse it and keep _isFirstRun.
            if (s_instance == null)
                s_instance = new Global();
            
            Config = GrpcClients.ServiceManagerGrpcApi.GetConfig();
            //----------Enabling----------.     
            if (!Config.IsDriverEnabled)
            {
                Status = ApplicationStatus.Deactive;
                return;
            }

            //----------Internet Connecting----------.     
            if (!Service.Utilities.Utils.IsConnectedToInternet())
            {
                Status = ApplicationStatus.NoInternet;
                throw new Exception("Can't connect to the internet");
            }

            //----------Updating----------.     
            if(s_instance._isFirstRun)
            {
                s_instance._isFirstRun = false;
                // Updating is shown while the server is asked for a newer version; a Yes in the
                // prompt downloads and installs before Init continues.
                Status = ApplicationStatus.Updating;
                if (UpdateManager.Updater.HasNewer())
                    MainWindow.ShowUpdateAlert(" A newer version is available","Do you want to download and install the new version?");
            }

            if (Config.OBR != null)
            {
                UserName = Config.OBR.UserName;
                Status = ApplicationStatus.ObrReady;
                return;
            }

            //----------Paired Device----------.     
            ServerApi.SmartPhone.SmartPhoneApi api = new ServerApi.SmartPhone.SmartPhoneApi("https://server.example/v2", Config.Token,false,Service.Utilities.Utils.GetProxy());
            if(Config.Dev != null)
                api = new ServerApi.SmartPhone.SmartPhoneApi(Config.Dev.ServerAddress, Config.Token, false, Service.Utilities.Utils.GetProxy());
            // With no paired device stored, the user is sent to the pairing page.
            if (Config.PairedDevice == null)
            {
                MainWindow.GoToPage("/Pages/PairingPage.xaml");
            }
            else
            {
                // When the server no longer knows the stored device, its DeviceID is overwritten
                // with the string "null" and pushed to the service. The config is then reloaded
                // before pairing starts again.
                if (!api.IsDevicePaired(Config.PairedDevice.DeviceID))
                {
                    Config.PairedDevice.DeviceID = "null";
                    GrpcClients.ServiceManagerGrpcApi.UpdateDeviceInfo(Config.PairedDevice);
                    Config = GrpcClients.ServiceManagerGrpcApi.GetConfig();
                    MainWindow.GoToPage("/Pages/PairingPage.xaml");
                }
            }

            
            Status = ApplicationStatus.Active;
        }

        /// <summary>
        /// Runs only when config differs from the current one under !=. It stores the new config,
        /// raising the config event, then reruns Init, which fetches the config again. Init errors,
        /// such as no internet, are logged rather than thrown to the caller.
        /// </summary>
        internal static void UpdateConfig(GrpcClients.ServiceManagerConfig config)
        {
            if(Config != config)
            {
                Config = config;
                try
                {
                    Init();
                }catch(Exception ex)
                {
                    Logger.Log.Error($"[Global.UpdateConfig] Error while updating global configs: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Static events raised with no sender or args; a subscriber stays referenced until it
        /// removes its handler, as WaitForLogin does.
        /// </summary>
        public static EventHandler PairedDeviceChangedEventHandler;
        public static EventHandler ApplicationStatusChangedEventHandler;
        public static EventHandler GlobalConfigChangedEventHandler;

        public static void EnableDriver()
        {
            //------Launch Pairing tool service------.
            Utilities.Utils.EnableDriver();
            Status = ApplicationStatus.Active;
        }
        /// <summary>
        /// Logout runs first, except for a second window; if it throws, the driver is not disabled
        /// and Status stays unchanged.
        /// </summary>
        public static void DisableDriver()
        {
            if (!LaunchedAsSecondWindow)
                Logout();
            //------Exit Pairing tool service------.
            Utilities.Utils.DisableDriver();
            Status = ApplicationStatus.Deactive;
        }
        /// <summary>
        /// Download and Install run on the calling thread; Install only launches the setup process
        /// and does not wait for it.
        /// </summary>
        public static void Update()
        {
            Status = ApplicationStatus.Downloading;
            UpdateManager.Updater.Download();
            UpdateManager.Updater.Install();
        }
    }
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        private static MainWindow s_instance = null;
        public static MainWindow Instance => s_instance;

        private WatchDog.ServiceWatchDog _serviceWatchDog;
        private WatchDog.InternetConnectionWatchDog _internetConnectionWatchDog;


        public static EventHandler PageChangedEventHandler;

        /// <summary>
        /// The watchdogs are created here but started only in WindowLoaded. s_instance is set after
        /// InitializeComponent, so the static helpers see the window only once MainFrame exists.
        /// </summary>
        public MainWindow()
        {
            _serviceWatchDog = new WatchDog.ServiceWatchDog();
            _internetConnectionWatchDog = new WatchDog.InternetConnectionWatchDog();
            InitializeComponent();
            s_instance = this;
            Logger.Log.SetConfig("ClientLog.config");

        }

        /// <summary>
        /// Does nothing before the window is constructed. Dispatcher.Invoke blocks the caller until
        /// navigation has been started on the UI thread, with the address read as a relative URI.
        /// </summary>
        public static void GoToPage(string pageAddress)
        {
            if (s_instance == null)
                return;

            s_instance.Dispatcher.Invoke(() =>
            {
                Uri source = new Uri(pageAddress, UriKind.Relative);
                s_instance.MainFrame.Navigate(source);
            });
        }

        /// <summary>
        /// Ends the OBR login on close. Logout throws for a second window, and that error and any
        /// service error are only logged.
        /// </summary>
        private void WindowClosed(object sender, EventArgs e)
        {
            Logger.Log.Info("[MainWindow.WindowClosed] Closing window");
            try
            {
                Global.Logout();
            }
            catch (Exception ex)
            {
                Logger.Log.Error($"[MainWindow.WindowClosed] Error while logging out: {ex.Message}");
            }
        }

        public static void GoBack()
        {
            if (s_instance == null)
                return;

            s_instance.Dispatcher.Invoke(() =>
            {
                if (s_instance.MainFrame.CanGoBack)
                {
                    s_instance.MainFrame.GoBack();
                }
            });
        }

        /// <summary>
        /// Removes every back entry, so GoBack and Escape cannot return to earlier pages.
        /// </summary>
        public static void ClearBackHistory()
        {
            s_instance.Dispatcher.Invoke(() =>
            {
                while (s_instance.MainFrame.CanGoBack)
                {
                    s_instance.MainFrame.RemoveBackEntry();
                }
            });
        }

        private void WindowKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.I && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    Logger.Log.Info($"[MainWindow.WindowKeyDown] Ctrl+I pressed, openning settings page.");

                    Uri source = new Uri("/Pages/SettingsPage.xaml", UriKind.Relative);
                    MainFrame.Navigate(source);
                }else if(e.Key == Key.Escape)
                {
                    Logger.Log.Info($"[MainWindow.WindowKeyDown] Escape key in pressed, Go back.");
                    GoBack();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error($"[MainWindow.WindowKeyDown] Error while handing keydown event: {ex}");
            }
        }

        /// <summary>
        /// ShowDialog inside Invoke blocks the calling thread until the dialog closes, which
        /// happens on any status change or a button click.
        /// </summary>
        internal static void ShowWaitForLogin()
        {
           Application.Current.Dispatcher.Invoke(() =>
           {
               Windows.WaitForLogin window = new Windows.WaitForLogin();
               window.ShowDialog();
           });
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            _serviceWatchDog.Start();
            Logger.Log.Info($"[MainWindow.WindowLoaded] Service watchdog Started.");
            _internetConnectionWatchDog.Start();
            Logger.Log.Info($"[MainWindow.WindowLoaded] InternetConnection watchdog Started.");
        }

        public static void ShowServiceWarn()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var alert = new DaldaBexAlert(Properties.Resources.ServiceStopedTitleStr, Properties.Resources.ServiceStopedStr, "Red", Properties.Resources.StartServiceStr);
                alert.ShowDialog();
                // Only an accept (DialogResult true) starts the service; a failure is logged, not
                // shown.
                if (alert.DialogResult == true)
                {
                    try
                    {
                        Utilities.Utils.StartService();
                    }catch(Exception ex)
                    {
                        Logger.Log.Error("[MainWindow.ShowServiceWarn] Error while starting service: "+ex.Message);
                    }
                }
            });
        }
        public static void ShowWarn(string title, string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var alert = new DaldaBexAlert(title, message, "Red", Properties.Resources.OKStr);
                alert.ShowDialog();
            });
        }
        /// <summary>
        /// Invoke runs synchronously, so res is set before it is read; Update then runs on the
        /// calling thread, not the UI thread.
        /// </summary>
        internal static void ShowUpdateAlert(string title,string questionStr)
        {
            bool res = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Windows.YesNoWindow window = new Windows.YesNoWindow(title, questionStr);
                window.ShowDialog();
                res = window.DialogResult == true;
            });
            if (res)
                Global.Update();
        }
    }
}
