/*
 * Modal window that waits for a login and closes itself when the application status changes or
 * either button is pressed.
 */
using System;
using System.Windows;

namespace IxteVio.Windows
{
    /// <summary>
    /// Interaction logic for WaitForLogin.xaml
    /// </summary>
    public partial class WaitForLogin : Window
    {
        public WaitForLogin()
        {
            // Subscribing to the static event ties this window to Global until Window_Closed
            // removes the handler.
            Global.ApplicationStatusChangedEventHandler += OnApplicationStatusChanged;
            InitializeComponent();
        }

        private void OnApplicationStatusChanged(object sender, EventArgs e)
        {
            // Dispatcher.Invoke lets a status change raised off the UI thread close the window.
            Dispatcher.Invoke(()=> Close());
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centers on the main window. With main Left 100, main Width 800 and this ActualWidth
            // 400, Left becomes 100 + (800 - 400) / 2 = 300.
            Left = Application.Current.MainWindow.Left + (Application.Current.MainWindow.Width - ActualWidth) / 2.0;
            Top = Application.Current.MainWindow.Top + (Application.Current.MainWindow.Height - ActualHeight) / 2.0;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Global.ApplicationStatusChangedEventHandler -= OnApplicationStatusChanged;
        }

        private void SkipBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
