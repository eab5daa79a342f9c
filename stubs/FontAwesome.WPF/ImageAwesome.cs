// Compile-only stand-in for the FontAwesome.WPF package (ImageAwesome and its icon names), which is not served
// here; WPF does not run on this machine. Only the members that IxteVio's XAML and pages use.
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        Spinner,
        Cog,
        SignIn,
        SignOut,
        Globe,
        InfoCircle,
        QuestionCircle,
        Comment,
        ArrowLeft
    }

    public class ImageAwesome : Image
    {
        public FontAwesomeIcon Icon { get; set; }
        public bool Spin { get; set; }
        public Brush Foreground { get; set; }
    }
}
