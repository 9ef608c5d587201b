using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace PraxismanagerV2.Views.Windows;

/// <summary>
/// Look of the practice's dialog windows.
/// </summary>
public static class PraxisColors
{
    /// <summary>
    /// Sets the Segoe UI font on the window; its controls inherit it unless they set their own.
    /// </summary>
    public static void StyleSegoeWindow(Window window) => window.FontFamily = new FontFamily("Segoe UI");
}

/// <summary>
/// The title bar row of a window that extends its content into the title bar.
/// </summary>
public sealed class WindowTitleBarPanel
{
    public UIElement Bar { get; }

    private WindowTitleBarPanel(UIElement bar) => Bar = bar;

    public static WindowTitleBarPanel Build(Window window, string title) => new(new TitleBar { Title = title ?? window.Title });
}

/// <summary>
/// Corner radius of a button.
/// </summary>
public static class ButtonAssist
{
    public static void SetCornerRadius(Button button, CornerRadius radius) => button.CornerRadius = radius;
}
