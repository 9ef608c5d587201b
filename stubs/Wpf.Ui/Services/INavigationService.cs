// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Navigates the application's <see cref="NavigationView"/> from anywhere.</summary>
public interface INavigationService
{
    /// <summary>Hands over the navigation view to drive.</summary>
    void SetNavigationControl(NavigationView navigation);

    /// <summary>Shows a page of <paramref name="pageType"/>; false when no view is set or it was cancelled.</summary>
    bool Navigate(Type pageType);
}
