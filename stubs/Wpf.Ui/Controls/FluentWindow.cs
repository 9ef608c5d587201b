// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Shell;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>
/// A window on the theme's background. With <see cref="ExtendsContentIntoTitleBar"/> the system
/// title bar goes away and the content (usually a <see cref="TitleBar"/>) fills the whole window.
/// </summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
        DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false, (d, _) => ((FluentWindow)d).UpdateChrome()));

    public static readonly DependencyProperty WindowBackdropTypeProperty =
        DependencyProperty.Register(nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
            new PropertyMetadata(WindowBackdropType.None));

    public FluentWindow()
    {
        ThemeResources.EnsureInstalled();
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }

    private void UpdateChrome()
    {
        WindowChrome.SetWindowChrome(this, ExtendsContentIntoTitleBar
            ? new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                UseAeroCaptionButtons = false,
            }
            : null);
    }
}
