// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>
/// Shows snackbars in the presenter it was given, from any thread. Before a presenter is set a
/// message has nowhere to go and is dropped.
/// </summary>
public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter) => _presenter = contentPresenter;

    public void Show(string title, string message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
    {
        var presenter = _presenter;
        if (presenter == null) return;

        presenter.Dispatcher.Invoke(() => new Snackbar(presenter)
        {
            Title = title,
            Content = message,
            Appearance = appearance,
            // An icon made on another thread cannot be shown on this one.
            Icon = icon != null && icon.CheckAccess() ? icon : null,
            Timeout = timeout,
        }.Show());
    }
}
