// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>
/// A password field with a placeholder. WPF's own PasswordBox (sealed) sits in the template as
/// PART_PasswordBox and takes the typing; <see cref="System.Windows.Controls.TextBox.Text"/> holds
/// one mask sign per character, and clearing it clears the password.
/// </summary>
[TemplatePart(Name = "PART_PasswordBox", Type = typeof(System.Windows.Controls.PasswordBox))]
public class PasswordBox : TextBox
{
    private const char MaskSign = '\u25CF';

    private System.Windows.Controls.PasswordBox? _inner;
    private string _password = string.Empty;
    private bool _syncing;

    static PasswordBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(typeof(PasswordBox)));
    }

    /// <summary>The typed password; bindable (two-way by default).</summary>
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.Register(nameof(Password), typeof(string), typeof(PasswordBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((PasswordBox)d).SetPassword((string?)e.NewValue ?? string.Empty, fromInner: false)));

    public string Password
    {
        get => _password;
        set => SetValue(PasswordProperty, value ?? string.Empty);
    }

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
        // The typing goes to the field inside.
        if (ReferenceEquals(e.NewFocus, this) && _inner != null)
        {
            _inner.Focus();
            e.Handled = true;
        }
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (!_syncing && string.IsNullOrEmpty(Text) && _password.Length > 0)
            SetPassword(string.Empty, fromInner: false);
    }

    private void Inner_PasswordChanged(object sender, RoutedEventArgs e) => SetPassword(_inner!.Password, fromInner: true);

    private void SetPassword(string password, bool fromInner)
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            _password = password;
            SetCurrentValue(PasswordProperty, password);
            if (!fromInner && _inner != null && _inner.Password != password) _inner.Password = password;
            Text = new string(MaskSign, password.Length);
        }
        finally
        {
            _syncing = false;
        }
    }
}
