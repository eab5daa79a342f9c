/*
 * Shows the application's file version and keeps an update button and busy indicator in step with
 * the shared Global.Status (Downloading, Updating or Active). The constructor subscribes to
 * Global's status-change event and sets the button's starting state; the handler pushes later
 * changes to the controls through the Dispatcher; unloading unsubscribes. Clicking the button
 * marks the status Updating and runs Update on a thread-pool task. Update asks the updater whether
 * a newer version exists, then either starts Global.Update or shows a warning, and always ends by
 * setting the status back to Active.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using FontAwesome.WPF;
using IxteVio.Utilities;


namespace IxteVio.Pages
{
    /// <summary>
    /// Interaction logic for AboutPage.xaml
    /// </summary>
    public partial class About : Page
    {
        public About()
        {
            // The handler is attached before InitializeComponent and detached when the page
            // unloads.
            Global.ApplicationStatusChangedEventHandler += this.OnApplicationStatusChanged;
            InitializeComponent();

            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            string releaseVersion = version.Substring(0, version.LastIndexOfAny(".".ToCharArray()));
            string buildVersion = version.Substring(version.LastIndexOfAny(".".ToCharArray()) + 1);
            appVersionText.Text = IxteVio.Properties.Resources.VersionStr + "  " + releaseVersion + "." + buildVersion;

            // Only Downloading and Updating change the starting state; any other status keeps the
            // text and indicator defined in XAML.
            if (Global.Status == ApplicationStatus.Downloading)
            {
                updateBtnText.Text = "...Downloading";
                indicatorImage.Visibility = Visibility.Visible;
            }
            else if (Global.Status == ApplicationStatus.Updating)
            {
                updateBtnText.Text = "...Updating";
                indicatorImage.Visibility = Visibility.Visible;
            }
          
        }

        private void PageUnloaded(object sender, RoutedEventArgs e)
        {
            // Without this, Global's event would keep calling into a page that is no longer shown.
            Global.ApplicationStatusChangedEventHandler -= this.OnApplicationStatusChanged;
        }

        private void UpdateButtonStatus(string btnText, bool isLoadingVisible)
        {
            // Status changes can come from Update on a thread-pool thread, so the controls are
            // touched only through the page's Dispatcher; Invoke blocks the caller until the
            // change is applied.
            Dispatcher.Invoke(() =>
            {
                updateBtnText.Text = btnText;
                indicatorImage.Visibility = isLoadingVisible ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void OnApplicationStatusChanged(object sender, EventArgs args)
        {
            // Statuses other than these three leave the button as it is.
            if (Global.Status == ApplicationStatus.Updating)
                UpdateButtonStatus("...Updating", true);
            else if (Global.Status == ApplicationStatus.Downloading)
                UpdateButtonStatus("...Downloading", true);
            else if (Global.Status == ApplicationStatus.Active)
            {
                UpdateButtonStatus("Check for update", false);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute makes the shell open the link in the default handler; if that
                // fails the error is logged and the event stays unhandled.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch(Exception ex)
            {
                Logger.Log.Error(string.Format("[About.Hyperlink_RequestNavigate] Error navigating to url: {0} ", ex));
            }
        }

        private void CheckForUpdateBtnClick(object sender, RoutedEventArgs e)
        {
            // If setting the status raises the change event, the handler's "...Updating" text is
            // replaced by "...Checking" on the next line.
            Global.Status = ApplicationStatus.Updating;
            updateBtnText.Text = "...Checking";
            indicatorImage.Visibility = Visibility.Visible;
            // The network check runs off the UI thread so the window stays responsive.
            System.Threading.Tasks.Task.Run(this.Update);
        }

        private void Update()
        {
            try
            {
                bool hasNewer = IxteVio.UpdateManager.Updater.HasNewer();
                if (hasNewer)
                {
                    Global.Update();
                }
                else
                {
                    MainWindow.ShowWarn("Check for update", IxteVio.Properties.Resources.UpdatedStr);
                    Global.Status = ApplicationStatus.Active;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(string.Format("[AboutPage.Update] Error while updating: {0}", ex));
                MainWindow.ShowWarn("Evvovia Pairing Tool", "Something went wrong. Please check your network connection and try again.");
            }
            // This runs after every path, including a caught exception, so the handler resets the
            // button to "Check for update".
            Global.Status = ApplicationStatus.Active;
        }

        public void BackBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }
    }
}
