// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>A WPF text box that shows a grey placeholder while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

    static TextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
    }

    public TextBox()
    {
        ThemeResources.EnsureInstalled();
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }
}
