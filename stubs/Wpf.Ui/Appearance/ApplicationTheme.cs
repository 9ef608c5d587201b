// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}
