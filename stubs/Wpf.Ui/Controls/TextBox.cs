// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>A WPF text box that shows a grey placeholder while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

    /// <summary>Whether the box offers a button that empties it (on by default).</summary>
    public static readonly DependencyProperty ClearButtonEnabledProperty =
        DependencyProperty.Register(nameof(ClearButtonEnabled), typeof(bool), typeof(TextBox), new PropertyMetadata(true));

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

    public bool ClearButtonEnabled
    {
        get => (bool)GetValue(ClearButtonEnabledProperty);
        set => SetValue(ClearButtonEnabledProperty, value);
    }
}
