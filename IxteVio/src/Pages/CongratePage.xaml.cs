/*
 * The Done button opens the login page in the default browser, clears the navigation history and
 * shuts the application down. It uses the dev login URL only when the configured dev server
 * address contains the dev host.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace IxteVio.Pages
{
    public partial class Congrate : Page
    {
        public Congrate()
        {
            InitializeComponent();
        }

        private void DoneBtnClick(object sender, RoutedEventArgs e)
        {
            string url = IxteVio.Properties.Resources.LoginUrl1;
            // All three checks must pass for the dev URL; a missing Dev section or empty address
            // keeps the default login URL.
            if (Global.Config.Dev != null)
            {
                if (!string.IsNullOrEmpty(Global.Config.Dev.ServerAddress))
                {
                    if (Global.Config.Dev.ServerAddress.Contains("devserver.example"))
                    {
                        url = IxteVio.Properties.Resources.LoginUrl1Dev;
                    }
                }
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            MainWindow.ClearBackHistory();
            System.Windows.Application.Current.Shutdown();
        }


    }
}
