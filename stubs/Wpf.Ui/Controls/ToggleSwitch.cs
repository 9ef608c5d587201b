// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>An on/off switch: WPF's check box, with its look.</summary>
public class ToggleSwitch : CheckBox
{
}
