// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows snackbars in the application's <see cref="SnackbarPresenter"/>.</summary>
public interface ISnackbarService
{
    void SetSnackbarPresenter(SnackbarPresenter contentPresenter);

    void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout);
}
