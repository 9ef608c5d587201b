// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows.Controls;

namespace Wpf.Ui;

/// <summary>Knows the presenter in which the application's content dialogs appear.</summary>
public interface IContentDialogService
{
    void SetContentPresenter(ContentPresenter contentPresenter);
}
