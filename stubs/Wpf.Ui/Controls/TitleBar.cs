// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>
/// A title bar drawn inside the window: the title, and minimize, maximize and close buttons. It
/// moves the window when dragged and maximizes it on a double click.
/// </summary>
[TemplatePart(Name = "PART_MinimizeButton", Type = typeof(System.Windows.Controls.Button))]
[TemplatePart(Name = "PART_MaximizeButton", Type = typeof(System.Windows.Controls.Button))]
[TemplatePart(Name = "PART_CloseButton", Type = typeof(System.Windows.Controls.Button))]
public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShowMinimizeProperty =
        DependencyProperty.Register(nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMaximizeProperty =
        DependencyProperty.Register(nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    static TitleBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));
    }

    public TitleBar()
    {
        ThemeResources.EnsureInstalled();
        Loaded += (_, _) => HideButtonsTheWindowLacks();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    public bool ShowMaximize
    {
        get => (bool)GetValue(ShowMaximizeProperty);
        set => SetValue(ShowMaximizeProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Hook("PART_MinimizeButton", w => w.WindowState = WindowState.Minimized);
        Hook("PART_MaximizeButton", ToggleMaximize);
        Hook("PART_CloseButton", w => w.Close());
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (e.Handled || Window.GetWindow(this) is not { } window) return;

        if (e.ClickCount == 2)
        {
            if (ShowMaximize && window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip)
                ToggleMaximize(window);
        }
        else
        {
            window.DragMove();
        }
        e.Handled = true;
    }

    // A window that cannot be resized has no maximize button, nor minimize when it is NoResize.
    private void HideButtonsTheWindowLacks()
    {
        if (Window.GetWindow(this) is not { } window) return;
        if (window.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize
            && GetTemplateChild("PART_MaximizeButton") is UIElement maximize)
            maximize.Visibility = Visibility.Collapsed;
        if (window.ResizeMode == ResizeMode.NoResize
            && GetTemplateChild("PART_MinimizeButton") is UIElement minimize)
            minimize.Visibility = Visibility.Collapsed;
    }

    private void Hook(string part, Action<Window> action)
    {
        if (GetTemplateChild(part) is System.Windows.Controls.Button button)
        {
            button.Click += (_, _) =>
            {
                if (Window.GetWindow(this) is { } window) action(window);
            };
        }
    }

    private static void ToggleMaximize(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
