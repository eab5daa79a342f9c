/*
 * Sends the typed feedback through the default mail handler and then returns to the previous page;
 * Back returns without sending.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace IxteVio.Pages
{
    /// <summary>
    /// Interaction logic for FeedbackPage.xaml
    /// </summary>
    public partial class FeedbackPage : Page
    {
        public FeedbackPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the feedback to the user's mail program, addressed to support.
        /// </summary>
        private void SendBtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Escaping keeps spaces, ampersands and line breaks in the text from breaking the
                // mailto query.
                string url = "mailto:support@company.example?subject=" + Uri.EscapeDataString("Pairing Tool feedback")
                    + "&body=" + Uri.EscapeDataString(FeedbackTextBox.Text);
                // UseShellExecute lets the shell open the link with the registered mail handler
                // rather than run it as a file.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                // Reached only when the start succeeded, so after a failure the text stays on the
                // page.
                MainWindow.GoBack();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("[FeedbackPage.SendBtnClick] " + ex.Message);
                MainWindow.ShowWarn("Feedback", "Can't open the mail program.");
            }
        }

        private void BackBtnClick(object sender, RoutedEventArgs e)
        {
            MainWindow.GoBack();
        }
    }
}
