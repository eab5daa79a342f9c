/*
 * Asks a yes-or-no question in a dialog whose title, message, colour, caption and text direction
 * are bindable properties on the window itself, each setter raising PropertyChanged under its own
 * name. The constructor prefixes the title with a warning sign, shows the question in red, and
 * highlights and focuses the yes button. Window_Loaded centres the dialog over the main window,
 * and the two buttons answer true or false through DialogResult before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Resources;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace IxteVio.Windows
{
    /// <summary>
    /// Interaction logic for YesNoWindow.xaml
    /// </summary>
    public partial class YesNoWindow : Window, INotifyPropertyChanged
    {


        private string _barText;
        public event PropertyChangedEventHandler PropertyChanged; // Set to null by default >> No subscribers to this at constructor

        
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

        


        /// <summary>
        /// Type of confirmation box
        /// </summary>
        /// <param name="title">The window's bar title</param>
        /// <param name="questionStr">The question string to present as a question.</param>
        public YesNoWindow(string title, string questionStr)
        {
            // Set before InitializeComponent so the markup's bindings find these properties as
            // soon as they are built.
            this.DataContext = this;
            InitializeComponent();
            BarText = " ⚠️" + title;
            Message = questionStr;
            MsgColor = "Red";

            // Only the yes button receives the accent border, matching the initial focus given to
            // it on the next line.
            YesBtn.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#24a0ed");
            YesBtn.Focus();
        }


        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        private void AcceptBtn_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns true to the caller here as a yes, while the exit handler below
            // returns false for no.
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
            // Compares the owner's Width and Height with this window's ActualWidth and
            // ActualHeight. For example, an owner Left of 0 and Width of 1000 with an ActualWidth
            // of 300 gives Left = 0 + (1000 - 300) / 2 = 350.
            Left = owner.Left + (owner.Width - this.ActualWidth) / 2;
            Top = owner.Top + (owner.Height - this.ActualHeight) / 2;
        }
    }
}
