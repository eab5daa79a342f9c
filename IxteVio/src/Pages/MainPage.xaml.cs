/*
 * Shows the application's status on the main page and sends the user on from it. A status label
 * and a toggle button are repainted when the static Global status, paired-device or config events
 * fire. The toggle, pair, settings and help buttons act on Global state or navigate through
 * MainWindow. Handlers are subscribed in the constructor, subscribed again on PageLoaded after any
 * earlier subscription is removed, and dropped on PageUnloaded. Label and toggle writes go through
 * Dispatcher.Invoke, so the Global handlers can be raised from any thread. On load the page also
 * checks whether the PC name changed and, if so, reports it to the server on a thread-pool task.
 */
using FontAwesome.WPF;
using Service.Utilities;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxteVio.Pages
{
    public partial class MainPage : Page
    {
        /// <summary>
        /// Subscribes to static Global events before the page exists; PageUnloaded unsubscribes
        /// and PageLoaded subscribes again, so the static events hold the page only while shown.
        /// </summary>
        public MainPage()
        {
            Global.PairedDeviceChangedEventHandler += OnPairedDeviceChanged;
            Global.GlobalConfigChangedEventHandler += OnGlobalConfigChanged;
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;

            InitializeComponent();
        }

        #region Event Fires
        /// <summary>
        /// The toggle's state is also derived from Global.Status, so a status change refreshes both
        /// the label and the toggle.
        /// </summary>
        private void OnApplicationStatusChanged(object sender, EventArgs e)
        {
            UpdateApplicationStatusText();
            UpdateToggleButton();
        }

        /// <summary>
        /// Maps each ApplicationStatus to a resource string shown in grey #FFCCCCCC, except Active
        /// with a paired device. A value not handled by any branch falls through to "Unknown
        /// status". For example, Status Active with PairedDevice.Model "X" gives "Paired with X".
        /// </summary>
        private void UpdateApplicationStatusText()
        {
            if (Global.Status == ApplicationStatus.Active)
            {
                // Only null is tested here, while OnPairedDeviceChanged also treats an empty Model
                // as unpaired.
                if (Global.Config.PairedDevice == null)
                {
                    SetStatusText(Properties.Resources.NoSmartphoneStatus, "#FFCCCCCC");
                }
                else
                {
                    // Uses a fixed green here, while OnPairedDeviceChanged uses DaldaBexColor for
                    // the same text.
                    SetStatusText($"Paired with {Global.Config.PairedDevice.Model}", "#FF81be07");
                }
            }
            else if (Global.Status == ApplicationStatus.Deactive)
            {
                SetStatusText(Properties.Resources.DisabledStatus, "#FFCCCCCC");
            }
            else if (Global.Status == ApplicationStatus.NoInternet)
            {
                SetStatusText(Properties.Resources.NoInternetStatus, "#FFCCCCCC");
            }
            else if (Global.Status == ApplicationStatus.Connecting)
            {
                SetStatusText(Properties.Resources.ConnectingStatus, "#FFCCCCCC");
            }
            else if (Global.Status == ApplicationStatus.Updating)
            {
                SetStatusText(Properties.Resources.CheckForUpdateStatus, "#FFCCCCCC");
            }
            else if (Global.Status == ApplicationStatus.Downloading)
            {
                SetStatusText(Properties.Resources.DownloadingStatus, "#FFCCCCCC");
            }
            else if (Global.Status == ApplicationStatus.ObrReady)
            {
                SetStatusText(Properties.Resources.OBRStatus, "#FFCCCCCC");
            }
            else if (Global.Status == ApplicationStatus.ObrActive)
            {
                SetStatusText(Properties.Resources.EnableDaldaBexForOBRStr, "#FFCCCCCC");
            }
            else
            {
                SetStatusText("Unknown status", "#FFCCCCCC");
            }
        }

        private void OnGlobalConfigChanged(object sender, EventArgs e)
        {
        }
        #endregion Event Fires

        #region Button Clicks
        private void SettingsBtnClick(object sender, RoutedEventArgs args)
        {
            // Leaves this page by its pack-relative path through MainWindow.GoToPage.
            MainWindow.GoToPage("/Pages/SettingsPage.xaml");
        }

        private void SettingsBtnMouseEnter(object sender, RoutedEventArgs args)
        {
            // DaldaBexColor is a resource string parsed by BrushConverter, so it must hold a
            // colour name or hex value; leaving the button restores black.
            SettingsIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
        }

        private void SettingsBtnMouseLeave(object sender, RoutedEventArgs args)
        {
            SettingsIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }
        #endregion Button Clicks

        #region Methods
        /// <summary>
        /// Acts only while Status is Active. In any other status the label keeps its status text,
        /// and the device shows up on the next Active status change or page load.
        /// </summary>
        private void OnPairedDeviceChanged(object sender, EventArgs args)
        {
            if (Global.Status == ApplicationStatus.Active)
            {
                if (Global.Config.PairedDevice == null || String.IsNullOrEmpty(Global.Config.PairedDevice.Model))
                {
                    SetStatusText(Properties.Resources.NoSmartphoneStatus, "#FFCCCCCC");
                }
                else
                {
                    SetStatusText($"Paired with {Global.Config.PairedDevice.Model}", Properties.Resources.DaldaBexColor);
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs synchronously, so a caller on a background thread blocks until
        /// the label is updated. statusColor must be a string BrushConverter can parse, such as a
        /// colour name or #AARRGGBB; otherwise ConvertFromString throws inside the Invoke.
        /// </summary>
        private void SetStatusText(string statusText, string statusColor)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.StatusLabel.Text = statusText;
                this.StatusLabel.Foreground = (Brush)new BrushConverter().ConvertFromString(statusColor);
            });
        }


        #endregion Methods

        /// <summary>
        /// Pairing is allowed only while Active, and the other listed states show a warning saying
        /// why. A status outside these branches does nothing.
        /// </summary>
        private void PairBtnClick(object sender, RoutedEventArgs e)
        {
            if (Global.Status == ApplicationStatus.Active)
            {
                MainWindow.GoToPage("/Pages/PairingPage.xaml");
            }
            else if (Global.Status == ApplicationStatus.Deactive)
            {
                MainWindow.ShowWarn("Driver is disabled", "You cannot pair a new device when Pairing Tool is disabled.");
            }
            else if (Global.Status == ApplicationStatus.ObrActive || Global.Status == ApplicationStatus.ObrReady)
            {
                MainWindow.ShowWarn("Pairing error", "Please logout form OBR mode first.");
            }
            else if (Global.Status == ApplicationStatus.NoInternet || Global.Status == ApplicationStatus.Connecting)
            {
                MainWindow.ShowWarn("Pairing error", "Make sure your computer is connected to the internet.");
            }
            else if (Global.Status == ApplicationStatus.Downloading || Global.Status == ApplicationStatus.Updating)
            {
                MainWindow.ShowWarn("Pairing error", "Please wait for the update process to finish.");
            }
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // -= first, so the constructor's subscriptions are not doubled.
            Global.PairedDeviceChangedEventHandler -= OnPairedDeviceChanged;
            Global.PairedDeviceChangedEventHandler += OnPairedDeviceChanged;
            Global.GlobalConfigChangedEventHandler -= OnGlobalConfigChanged;
            Global.GlobalConfigChangedEventHandler += OnGlobalConfigChanged;
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;
            // Runs after resubscribing so the toggle and label match the current Global state,
            // even if events fired while the page was unloaded.
            UpdateToggleButton();
            UpdateApplicationStatusText();
            CheckPCName();
        }

        private void CheckPCName()
        {
            if (Utils.IsPcNameChanged())
            {
                // The task is discarded rather than awaited, so page load never waits for the
                // server call and exceptions from SendPcNameToServer are not observed here.
                _ = System.Threading.Tasks.Task.Run(() =>
                  {
                      Utils.SendPcNameToServer();
                  });
            }
        }

        private void UpdateToggleButton()
        {
            Dispatcher.Invoke(() =>
            {
                // Every status other than Deactive shows the toggle as on, including NoInternet,
                // Connecting and the update states.
                if (Global.Status == ApplicationStatus.Deactive)
                {
                    ToggleButton.IsChecked = false;
                    ToggleTxtLine1.Text = Properties.Resources.ToggleTxtDisabledLine1;
                }
                else
                {
                    ToggleButton.IsChecked = true;
                    ToggleTxtLine1.Text = Properties.Resources.ToggleTxtLine1;
                }
            });
        }

        #region Hover

        private void PairBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            PairBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            PairBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
        }

        private void PairBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            PairBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            PairBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }
        #endregion

        private void ToggleBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked already holds the new value when Click fires, so true means the user
                // has just switched the driver on.
                if (ToggleButton.IsChecked == true)
                {
                    Global.EnableDriver();
                    // Status is set to Connecting synchronously. Global.Init then runs on a
                    // thread-pool task so the UI thread is not blocked, and exceptions from Init
                    // are not caught by this try block.
                    Global.Status = ApplicationStatus.Connecting;
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        Global.Init();
                    });
                }
                else
                {
                    // Disabling is refused during Updating or Downloading, and IsChecked is set
                    // back to true to undo the user's click.
                    if (Global.Status == ApplicationStatus.Updating || Global.Status == ApplicationStatus.Downloading)
                    {
                        MainWindow.ShowWarn("Disable driver", "You cannot disable Pairing Tool while it is updating.");
                        ToggleButton.IsChecked = true;
                        return;
                    }

                    Global.DisableDriver();
                }
            }
            catch (Exception exp)
            {
                // Catches exceptions from EnableDriver, DisableDriver or the Status setter; the
                // toggle keeps whatever state the click gave it.
                Logger.Log.Error($"[MainPage.ToggleBtnClick] Error while toggling driver state: {exp}");
                MainWindow.ShowWarn("Error", "Can't change the driver state.");
            }
        }

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute true lets the shell open HelpUrl with its default handler;
                // without it, .NET Core cannot start a URL as a process.
                Process.Start(new ProcessStartInfo(Properties.Resources.HelpUrl) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception exp)
            {
                Logger.Log.Error("[MainPage.HelpBtnClick] " + exp.Message);
            }
        }

        private void PageUnloaded(object sender, RoutedEventArgs e)
        {
            // remove the event handlers.
            Logger.Log.Info("Page distroctor");
            // Removing the handlers stops the static Global events from calling into this page and
            // from holding a reference to it after it leaves the frame.
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
            Global.PairedDeviceChangedEventHandler -= OnPairedDeviceChanged;
            Global.GlobalConfigChangedEventHandler -= OnGlobalConfigChanged;
        }
    }
}
