// Stand-in for the icon control of the MaterialDesignThemes package, which is not served here.
// It only carries the Kind that the installer sets; it draws no glyph.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    AlertOutline,
    AlertCircleOutline,
    WindowMinimize,
    WindowMaximize,
    WindowRestore,
    Close,
    Eye,
    EyeOff,
    Information,
    CheckCircleOutline,
}

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(default(PackIconKind)));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}
