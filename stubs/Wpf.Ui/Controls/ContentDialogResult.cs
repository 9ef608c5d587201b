// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
namespace Wpf.Ui.Controls;

/// <summary>The button a content dialog was closed with.</summary>
public enum ContentDialogResult
{
    /// <summary>The close button, or the dialog closed another way.</summary>
    None,
    Primary,
    Secondary,
}
