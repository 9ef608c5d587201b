// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows.Controls;

namespace Wpf.Ui;

/// <summary>Holds the presenter in which the application's content dialogs appear.</summary>
public class ContentDialogService : IContentDialogService
{
    private ContentPresenter? _contentPresenter;

    public void SetContentPresenter(ContentPresenter contentPresenter) => _contentPresenter = contentPresenter;
}
