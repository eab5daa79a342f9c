/*
 * Code-behind that only loads the page's XAML-defined components.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxteVio.Pages
{
    public partial class DevPage : Page
    {
        public DevPage()
        {
            InitializeComponent();
        }
    }
}
