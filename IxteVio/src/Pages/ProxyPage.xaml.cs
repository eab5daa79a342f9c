/*
 * Lets the user choose no proxy, the system proxy, or a manual proxy with host, port, username and
 * password. Each time the page loads, it reads the stored config and sets the matching option and
 * text boxes. Saving builds a new proxy entry from the chosen option, stores it in the service's
 * global config and writes it out. Then it restarts the service so the change takes effect and
 * navigates back. Saving and restarting have separate try blocks, so a failed save still tries the
 * restart, and the page goes back in every case.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Service.Configuration;
using Service;
using ServiceManager = Service.ServiceManager;
using IxteVio.Utilities;

namespace IxteVio.Pages
{
    /// <summary>
    /// Interaction logic for ProxyPage.xaml
    /// </summary>
    public partial class ProxyPage : Page
    {

        public ProxyPage()
        {

            InitializeComponent();

        }

        private void PageLoaded(object sender, EventArgs args)
        {
            // Loading settings here, not in the constructor, re-reads the stored config every time
            // the page is shown.
            SetCurrentSettings();
        }


        private void SetCurrentSettings()
        {
            Config config = Config.Load();
            // A null Proxy means no proxy, so the fields are cleared and that option is selected.
            if (config.Proxy == null)
            {
                HostTextBox.Text = "";
                PortTextBox.Text = "";
                UsernameTextBox.Text = "";
                PasswordTextBox.Text = "";
                NoProxyOption.IsChecked = true;
                return;
            }
            else if (config.Proxy.Source == Config.ProxySource.System)
            {
                // The system source carries no host or credentials, so the manual fields are
                // emptied.
                HostTextBox.Text = "";
                PortTextBox.Text = "";
                UsernameTextBox.Text = "";
                PasswordTextBox.Text = "";
                SystemProxyOption.IsChecked = true;
                return;
            }
            else
            {
                HostTextBox.Text = config.Proxy.Host;
                PortTextBox.Text = config.Proxy.Port;
                UsernameTextBox.Text = config.Proxy.Username;
                PasswordTextBox.Text = config.Proxy.Password;
                ManulaProxyOption.IsChecked = true;
                return;
            }
        }

        private void ManulaProxyOption_Checked(object sender, RoutedEventArgs e)
        {
            // The manual fields can be edited only while the manual option is selected; choosing
            // another option unchecks it and disables them again.
            ManualProxyStack.IsEnabled = true;
        }

        private void ManulaProxyOption_Unchecked(object sender, RoutedEventArgs e)
        {
            ManualProxyStack.IsEnabled = false;
        }

        private void SaveBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked is a nullable bool, so comparing with true treats an indeterminate
                // state as unchecked.
                if (SystemProxyOption.IsChecked == true)
                {
                    // Each branch reloads the stored config so only Proxy changes and other
                    // settings keep their saved values.
                    Config config = Config.Load();
                    config.Proxy = new Config.ProxyConfig()
                    {
                        Source = Config.ProxySource.System,
                        Host = null,
                        Port = null,
                        Username = null,
                        Password = null
                    };
                    // The service's config is replaced before saving, so the running service
                    // object and the file hold the same settings.
                    ServiceManager.Service.GlobalConfig = config;
                    ServiceManager.Service.GlobalConfig.Save();
                }
                else if (ManulaProxyOption.IsChecked == true)
                {
                    Config config = Config.Load();
                    config.Proxy = new Config.ProxyConfig()
                    {
                        Source = Config.ProxySource.Manual,
                        Host = HostTextBox.Text,
                        Port = PortTextBox.Text,
                        Username = UsernameTextBox.Text,
                        Password = PasswordTextBox.Text
                    };
                    ServiceManager.Service.GlobalConfig = config;
                    ServiceManager.Service.GlobalConfig.Save();
                }
                else
                {
                    // With neither option checked the proxy is set to null, the state that
                    // SetCurrentSettings shows as no proxy.
                    Config config = Config.Load();
                    config.Proxy = null;
                    ServiceManager.Service.GlobalConfig = config;
                    ServiceManager.Service.GlobalConfig.Save();
                }

                
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Error while configuring the proxy settings: " + ex.Message);
                MessageBox.Show("Something went wrong while saving the proxy settings!",
                        "Evvovia Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Error);

            }

            try
            {
                // The restart is attempted even when saving failed, and its failure only warns the
                // user.
                Utils.RestartService();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Error while restarting service: " + ex.Message);
                MessageBox.Show("Something went wrong when restarting the service!\nTry restarting it manually to apply the changes.",
                        "Evvovia Pairing Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            MainWindow.GoBack();
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }
    }
}
