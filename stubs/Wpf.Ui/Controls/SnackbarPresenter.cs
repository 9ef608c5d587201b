// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// The place where snackbars appear: one at a time, each for its timeout, in the order they were
/// shown.
/// </summary>
public class SnackbarPresenter : ContentPresenter
{
    private readonly Queue<Snackbar> _queue = new();
    private Snackbar? _current;
    private CancellationTokenSource? _hide;

    internal void Enqueue(Snackbar snackbar)
    {
        _queue.Enqueue(snackbar);
        if (_current == null) ShowNext();
    }

    internal void Dismiss(Snackbar snackbar)
    {
        if (ReferenceEquals(_current, snackbar)) _hide?.Cancel();
    }

    private async void ShowNext()
    {
        if (!_queue.TryDequeue(out var snackbar))
        {
            _current = null;
            Content = null;
            return;
        }

        _current = snackbar;
        Content = snackbar;
        using (_hide = new CancellationTokenSource())
        {
            try
            {
                await Task.Delay(snackbar.Timeout, _hide.Token);
            }
            catch (TaskCanceledException)
            {
                // closed early by its close button
            }
        }
        _hide = null;
        Content = null;
        ShowNext();
    }
}
