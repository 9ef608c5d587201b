// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
namespace Wpf.Ui.Controls;

/// <summary>A page that exposes its view model.</summary>
public interface INavigableView<out T>
{
    T ViewModel { get; }
}
