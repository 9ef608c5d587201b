// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>
/// A WPF text box that shows a grey placeholder while it is empty and, when
/// <see cref="ClearButtonEnabled"/>, a button that empties it.
/// </summary>
[TemplatePart(Name = "PART_ClearButton", Type = typeof(System.Windows.Controls.Button))]
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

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

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_ClearButton") is System.Windows.Controls.Button clear)
        {
            clear.Click += (_, _) =>
            {
                Clear();
                Focus();
            };
        }
    }
}
