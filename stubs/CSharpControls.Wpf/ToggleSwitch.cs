// Compile-only stand-in for the CSharpControls.Wpf package's ToggleSwitch, which is not served here; WPF does not
// run on this machine. A toggle button gives the IsChecked and Click that IxteVio's main page uses.
using System.Windows.Controls.Primitives;

namespace CSharpControls.Wpf
{
    public class ToggleSwitch : ToggleButton
    {
    }
}
