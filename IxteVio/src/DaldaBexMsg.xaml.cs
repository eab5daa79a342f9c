/*
 * Shows a two-choice message dialog whose title, message, message colour and text direction are
 * bindable properties on the window itself. The constructor uses right-to-left layout when the
 * resource culture's language tag is "fa", fills in the text, and starts with the accept button
 * highlighted and focused. The Left and Right arrow keys move the highlight and focus between
 * accept and cancel. The buttons close the dialog with a true or false DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace IxteVio
{
    public partial class DaldaBexMsg : Window, INotifyPropertyChanged
    {
        private string _barText;
        public string BarText
        {
            get { return _barText; }
            set { _barText = value; OnPropertyChanged("BarText"); }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            set { _message = value; OnPropertyChanged("Message"); }
        }
        private string _msgColor;
        public string MsgColor
        {
            get { return _msgColor; }
            set { _msgColor = value; OnPropertyChanged("MsgColor"); }
        }

        private FlowDirection _flowDirection;
        public FlowDirection FlowDir
        {
            get { return _flowDirection; }
            set { _flowDirection = value; OnPropertyChanged("FlowDir"); }
        }

        public DaldaBexMsg(string bar, string msg, string msgcolor = "Red")
        {
            // Assigned before InitializeComponent so that bindings in the markup resolve against
            // this window as they are created.
            this.DataContext = this;
            InitializeComponent();
            // This is an exact string match on "fa". A region-qualified tag such as "fa-IR", or
            // any other culture, gets left-to-right layout.
            if (Properties.Resources.Culture.IetfLanguageTag == "fa")
                FlowDir = FlowDirection.RightToLeft;
            else
                FlowDir = FlowDirection.LeftToRight;
            BarText = "   " + bar;
            Message = msg;
            MsgColor = msgcolor;
            BrushConverter bc = new BrushConverter();
            Brush brush = (Brush)bc.ConvertFromString("#24a0ed");
            AcceptBtn.BorderBrush = brush;
            AcceptBtn.Focus();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void AcceptBtn_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can only be set on a window shown through ShowDialog, and it becomes
            // that call's return value.
            this.DialogResult = true;
            this.Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var owner = Application.Current.MainWindow;
            // Centres using the main window's Width and Height and this dialog's ActualWidth and
            // ActualHeight, which are measured by the time Loaded fires.
            Left = owner.Left + (owner.Width - this.ActualWidth) / 2;
            Top = owner.Top + (owner.Height - this.ActualHeight) / 2;
        }
        /// <summary>
        /// The arrow keys work as a two-button toggle. Left gives Accept the accent border and
        /// focus and clears Cancel's border; Right does the reverse, so only one button carries the
        /// accent colour. Other keys are ignored.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left)
            {
                BrushConverter bc = new BrushConverter();
                Brush brush = (Brush)bc.ConvertFromString("#24a0ed");
                AcceptBtn.BorderBrush = brush;
                brush = (Brush)bc.ConvertFromString("transparent");
                CancelBtn.BorderBrush = brush;
                AcceptBtn.Focus();
            }
            else if (e.Key == Key.Right)
            {
                BrushConverter bc = new BrushConverter();
                Brush brush = (Brush)bc.ConvertFromString("#24a0ed");
                CancelBtn.BorderBrush = brush;
                brush = (Brush)bc.ConvertFromString("transparent");
                AcceptBtn.BorderBrush = brush;
                CancelBtn.Focus();
            }

        }

        /// <summary>
        /// The exit control gives the same false answer as Cancel.
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
