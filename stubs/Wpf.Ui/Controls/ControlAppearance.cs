// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
namespace Wpf.Ui.Controls;

/// <summary>The colour role of a button or a snackbar.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
    Info,
    Dark,
    Success,
    Caution,
    Danger,
    Transparent,
}
