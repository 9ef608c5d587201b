// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
namespace Wpf.Ui.Controls;

/// <summary>WPF's text block.</summary>
public class TextBlock : System.Windows.Controls.TextBlock
{
}
