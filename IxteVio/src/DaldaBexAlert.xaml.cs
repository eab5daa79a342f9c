/*
 * Shows a one-button warning dialog whose title, message, message colour, button caption and text
 * direction are bindable properties on the window itself. The constructor fills these values and
 * gives the accept button an accent border and focus. Window_Loaded then centres the dialog over
 * the main window, and each button click closes it with a true or false DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Animation;
using IxteVio.Properties;

namespace IxteVio
{
    public partial class DaldaBexAlert : Window, INotifyPropertyChanged
    {
        private string _barText;
        public string BarText
        {
            get { return _barText; }
            set { _barText = value; OnPropertyChanged("BarText"); }
        }

        private string _buttonText;
        public string ButtonText
        {
            get { return _buttonText; }
            set { _buttonText = value; OnPropertyChanged("ButtonText"); }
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

        public DaldaBexAlert(string bar, string msg,
                            string msgcolor = "Red", string buttontext = "OK")
        {
            // DataContext is set before InitializeComponent, so the bindings created while the
            // markup loads already find these properties.
            this.DataContext = this;
            InitializeComponent();
            FlowDir = FlowDirection.LeftToRight;
            // Only the literal default "OK" is replaced by the localized OKStr resource. Any other
            // caption a caller passes is shown unchanged.
            if (buttontext == "OK")
                buttontext = Properties.Resources.OKStr;

            BarText = " ⚠️" + bar;
            Message = msg;
            MsgColor = msgcolor;
            ButtonText = buttontext;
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
            // DialogResult may only be set on a window opened with ShowDialog, and it becomes that
            // call's return value.
            this.DialogResult = true;
            this.Close();
        }

        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var owner = Application.Current.MainWindow;
            // Centres horizontally over the main window. With an owner Left of 100 and Width of
            // 800, and an ActualWidth of 400 here, Left = 100 + (800 - 400) / 2 = 300.
            Left = owner.Left + (owner.Width - this.ActualWidth) / 2;
            Top = owner.Top + (owner.Height - this.ActualHeight) / 2;
        }
    }
}
