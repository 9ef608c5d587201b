// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>
/// A password field with a placeholder. WPF's own PasswordBox is sealed, so this one holds it in
/// its template (PART_PasswordBox) and mirrors its password.
/// </summary>
[TemplatePart(Name = "PART_PasswordBox", Type = typeof(System.Windows.Controls.PasswordBox))]
public class PasswordBox : Control
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(PasswordBox), new PropertyMetadata(string.Empty));

    private static readonly DependencyPropertyKey IsEmptyPropertyKey =
        DependencyProperty.RegisterReadOnly("IsEmpty", typeof(bool), typeof(PasswordBox), new PropertyMetadata(true));

    public static readonly DependencyProperty IsEmptyProperty = IsEmptyPropertyKey.DependencyProperty;

    private System.Windows.Controls.PasswordBox? _inner;
    private string _password = string.Empty;

    static PasswordBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(typeof(PasswordBox)));
        IsTabStopProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(false));
        FocusableProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(true));
    }

    public PasswordBox()
    {
        ThemeResources.EnsureInstalled();
    }

    public event RoutedEventHandler? PasswordChanged;

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public string Password
    {
        get => _inner?.Password ?? _password;
        set
        {
            _password = value ?? string.Empty;
            if (_inner == null) OnPasswordChanged();
            else if (_inner.Password != _password) _inner.Password = _password; // raises PasswordChanged
        }
    }

    /// <summary>The typed text (the same as <see cref="Password"/>).</summary>
    public string Text => Password;

    /// <summary>Caret position in the field; the inner WPF password box keeps its caret at the end.</summary>
    public int CaretIndex { get; set; }

    public void Clear() => Password = string.Empty;

    public override void OnApplyTemplate()
    {
        if (_inner != null) _inner.PasswordChanged -= Inner_PasswordChanged;
        base.OnApplyTemplate();
        _inner = GetTemplateChild("PART_PasswordBox") as System.Windows.Controls.PasswordBox;
        if (_inner != null)
        {
            _inner.Password = _password;
            _inner.PasswordChanged += Inner_PasswordChanged;
        }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Focus asked of the outer control goes on to the field inside.
        if (ReferenceEquals(e.NewFocus, this) && _inner != null)
        {
            _inner.Focus();
            e.Handled = true;
        }
    }

    private void Inner_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _password = _inner!.Password;
        OnPasswordChanged();
    }

    private void OnPasswordChanged()
    {
        SetValue(IsEmptyPropertyKey, Password.Length == 0);
        PasswordChanged?.Invoke(this, new RoutedEventArgs());
    }
}
