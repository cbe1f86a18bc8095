// Stand-in for Wpf.Ui's TitleBar (the library is not served by the package registry): a row that
// shows its Header; the window keeps its standard caption buttons.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class TitleBar : ContentControl
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(TitleBar), new PropertyMetadata(null, (d, e) => ((TitleBar)d).Content = e.NewValue));

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }
}
