/*
 * Runs the settings page. It shows an admin login or logout button according to Global.Status and
 * turns button clicks into a logout, a browser login, a help link or navigation to other pages.
 * The constructor subscribes to Global's status-change event and PageUnloaded removes that
 * subscription. Each status change redraws the admin button through UpdateLoginText on the
 * dispatcher thread. AdminBtnClick checks the same status values as the label, so the action
 * always matches what the button says. The other handlers change a button's brushes on hover and
 * restore them when the mouse leaves.
 */
using FontAwesome.WPF;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxteVio.Pages
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            // PageUnloaded removes this subscription, so Global no longer references the page once
            // it is left.
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;

            // InitializeComponent is what assigns named elements such as AdminBtn, so
            // UpdateLoginText must run after it to set the first label.
            InitializeComponent();

            UpdateLoginText();
        }

        /// <summary>
        /// Removes the handler added in the constructor. Each page instance subscribes its own
        /// handler, so each instance drops it here when it unloads.
        /// </summary>
        private void PageUnloaded(object sender, RoutedEventArgs e)
        {
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
        }

        /// <summary>
        /// Redraws the admin button on every status change. UpdateLoginText takes care of the
        /// switch to the UI thread.
        /// </summary>
        private void OnApplicationStatusChanged(object sender, EventArgs e)
        {
            UpdateLoginText();
        }

        private void UpdateLoginText()
        {
            // Dispatcher.Invoke runs the body synchronously on the page's UI thread and blocks the
            // caller until it ends. That way the controls are set from the thread that owns them,
            // whichever thread called in.
            this.Dispatcher.Invoke(() =>
            {
                // Only ObrReady and ObrActive count as logged in. Every other status, Updating and
                // Downloading included, shows the login prompt and the sign-in icon.
                if (Global.Status == ApplicationStatus.ObrReady || Global.Status == ApplicationStatus.ObrActive)
                {
                    string name = Global.Config.OBR.UserName;
                    // Names longer than 10 characters are cut to their first 10 plus "...", so
                    // "administrator1" becomes "administra...". A null UserName would throw here.
                    if (name.Length > 10)
                    {
                        name = name.Substring(0, 10) + "...";
                    }

                    // With the example name the button reads "Log out (administra...)". In either
                    // branch exactly one of the two icons is visible.
                    AdminBtn.Text = "Log out (" + name + ")";
                    SignInIcon.Visibility = Visibility.Collapsed;
                    SignOutIcon.Visibility = Visibility.Visible;
                }
                else
                {
                    AdminBtn.Text = "Login as an Admin";
                    SignInIcon.Visibility = Visibility.Visible;
                    SignOutIcon.Visibility = Visibility.Collapsed;
                }
            });
        }

        private void AdminBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // These checks mirror UpdateLoginText, so the action matches the label. A
                // logged-in status logs out, and Active starts a browser login.
                if (Global.Status == ApplicationStatus.ObrReady || Global.Status == ApplicationStatus.ObrActive)
                {
                    Global.Logout();
                }
                else if(Global.Status == ApplicationStatus.Active)
                {
                    string url = Properties.Resources.LoginUrl;

                    // UseShellExecute = true lets the operating system open the URL in the default
                    // browser. Without it, .NET Core would treat the URL as an executable path and
                    // fail.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    // The login is finished outside this page. The wait prompt appears only once
                    // the browser launch has not thrown.
                    MainWindow.ShowWaitForLogin();
                }
                else if (Global.Status == ApplicationStatus.Deactive)
                {
                    // Statuses that cannot log in throw on purpose, so that one catch block both
                    // logs the error and shows the message. Updating and Downloading end up in the
                    // generic else branch.
                    throw new Exception("You cannot login when Pairing Tool is disabled.");
                }
                else if (Global.Status == ApplicationStatus.NoInternet || Global.Status == ApplicationStatus.Connecting)
                {
                    throw new Exception("Make sure your computer is connected to the internet.");
                }
                else
                {
                    throw new Exception("Something went wrong!");
                }
            }
            catch (Exception error)
            {
                // This catch also receives exceptions from Logout and Process.Start, and their
                // messages are shown to the user unchanged.
                Logger.Log.Error($"[SettingsPage.AdminBtnClick] Error while enable/disable admin mode {error}");
                MainWindow.ShowWarn("Login error", error.Message);
            }
        }

        private void AdminBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // BrushConverter parses hex ARGB strings or color names. The DaldaBexColor resource
            // must be a string the converter accepts, or this handler throws.
            AdminBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            AdminBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
            SignInIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
            SignOutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
        }

        private void AdminBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            // Restores the white background and black text, undoing AdminBtnMouseEnter.
            AdminBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            AdminBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            SignInIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            SignOutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void ProxyBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // Applies the same highlight as the admin button to the proxy button and its icon.
            ProxyBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            ProxyBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
        }

        private void ProxyBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            ProxyBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            ProxyBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            ProxyIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void AboutBtnClick(object sender, RoutedEventArgs e)
        {
            // The relative URI is resolved against the application's own resources, so the path
            // must match where AboutPage.xaml is compiled into the assembly.
            Uri uri = new Uri("/Pages/AboutPage.xaml", UriKind.Relative);
            NavigationService.Navigate(uri);
        }

        private void AboutBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            AboutBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            AboutBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
            AboutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
        }

        private void AboutBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            AboutBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            AboutBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            AboutIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void HelpBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Properties.Resources.HelpUrl) { UseShellExecute = true });
                // The click is marked handled only when the help page opened. A failure is logged,
                // but nothing is shown to the user.
                e.Handled = true;
            }
            catch (Exception error)
            {
                Logger.Log.Error($"[SettingsPage.HelpBtnClick] {error.Message}");
            }
            // Runs whether or not the browser launch worked, so a help click always moves from
            // this page to MainPage.
            Uri uri = new Uri("/Pages/MainPage.xaml", UriKind.Relative);
            NavigationService.Navigate(uri);
        }

        private void HelpBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            HelpBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            HelpBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
            HelpIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
        }

        private void HelpBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            HelpBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            HelpBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            HelpIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void SendFeedbackClick(object sender, RoutedEventArgs e)
        {
            // Navigates through this page's NavigationService, the same way as the About and Proxy
            // buttons.
            Uri uri = new Uri("/Pages/FeedbackPage.xaml", UriKind.Relative);
            NavigationService.Navigate(uri);
        }

        private void ProxyBtnClick(object sender, RoutedEventArgs e)
        {
            Uri uri = new Uri("/Pages/ProxyPage.xaml", UriKind.Relative);
            NavigationService.Navigate(uri);
        }

        private void SendFeedBackBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            FeedbackBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            FeedbackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
            FeedbackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
        }

        private void SendFeedBackBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            FeedbackBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            FeedbackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            FeedbackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }

        private void BackBtnClick(object sender, RoutedEventArgs e)
        {
            // Going back is left to MainWindow instead of this page's NavigationService.
            MainWindow.GoBack();
        }

        private void BackBtnMouseEnter(object sender, RoutedEventArgs e)
        {
            // Same highlight pattern as the other buttons: a light grey background plus the
            // DaldaBexColor text and icon.
            BackBtn.Background = (Brush)new BrushConverter().ConvertFromString("#fff8f8f8");
            BackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
            BackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(Properties.Resources.DaldaBexColor);
        }

        private void BackBtnMouseLeave(object sender, RoutedEventArgs e)
        {
            BackBtn.Background = (Brush)new BrushConverter().ConvertFromString("White");
            BackBtn.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
            BackIcon.Foreground = (Brush)new BrushConverter().ConvertFromString("Black");
        }
    }
}
