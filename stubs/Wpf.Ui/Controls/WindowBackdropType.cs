// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
namespace Wpf.Ui.Controls;

/// <summary>The window backdrop asked for. Plain WPF draws none of them.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}
