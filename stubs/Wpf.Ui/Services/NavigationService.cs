// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>
/// Drives one <see cref="NavigationView"/>, whose pages it asks of the service provider it was
/// made with (the DI container that registers it).
/// </summary>
public class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private NavigationView? _navigation;

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void SetNavigationControl(NavigationView navigation)
    {
        _navigation = navigation;
        _navigation.SetServiceProvider(_serviceProvider);
    }

    public bool Navigate(Type pageType) => _navigation?.Navigate(pageType) ?? false;
}
