// Stand-in for the WPF-UI library's controls (not served by any registry here): plain WPF
// controls under the library's names and XAML namespace, with only the members the app uses.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
}

public enum ControlAppearance
{
    Primary,
    Secondary,
}

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)this.GetValue(AppearanceProperty);
        set => this.SetValue(AppearanceProperty, value);
    }
}

public class ToggleSwitch : System.Windows.Controls.CheckBox
{
}
