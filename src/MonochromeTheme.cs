/*
 * The program's dark monochrome look: near-black background, light grey text and flat grey
 * controls, in the colours the views' XAML already uses. Apply sets it on one window; text
 * inherits the window's foreground, and styles a view defines itself take precedence.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LanveZa.BridaLio;

public static class MonochromeTheme
{
    private static readonly Brush Background = Frozen("#0A0A0A");
    private static readonly Brush Surface = Frozen("#141414");
    private static readonly Brush ControlBrush = Frozen("#1E1E1E");
    private static readonly Brush BorderBrush = Frozen("#333333");
    private static readonly Brush TextBrush = Frozen("#F2F2F2");

    public static void Apply(Window window)
    {
        window.Background = Background;
        window.Foreground = TextBrush;
        Add(window, typeof(Button), ControlBrush, new Thickness(12, 6, 12, 6));
        Add(window, typeof(ToggleButton), ControlBrush, new Thickness(12, 6, 12, 6));
        Add(window, typeof(TextBox), Surface, new Thickness(6, 4, 6, 4));
        Add(window, typeof(PasswordBox), Surface, new Thickness(6, 4, 6, 4));
        Add(window, typeof(ComboBox), ControlBrush, new Thickness(6, 4, 6, 4));
        Add(window, typeof(ListBox), Surface, new Thickness(0));
        Add(window, typeof(ListView), Surface, new Thickness(0));
    }

    /// <summary>
    /// A control type's implicit style, kept when the window already defines one.
    /// </summary>
    private static void Add(Window window, Type type, Brush background, Thickness padding)
    {
        if (window.Resources.Contains(type)) return;
        var style = new Style(type);
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, BorderBrush));
        style.Setters.Add(new Setter(Control.PaddingProperty, padding));
        window.Resources[type] = style;
    }

    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
