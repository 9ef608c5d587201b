// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>A routed event handler that names its sender's type.</summary>
public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args)
    where TSender : DependencyObject
    where TArgs : RoutedEventArgs;

/// <summary>Raised before a page is shown; <see cref="Cancel"/> keeps the current page.</summary>
public class NavigatingCancelEventArgs : RoutedEventArgs
{
    public NavigatingCancelEventArgs(RoutedEvent routedEvent, object source, object page)
        : base(routedEvent, source)
    {
        Page = page;
    }

    /// <summary>The type of the page about to be shown.</summary>
    public object Page { get; }

    public bool Cancel { get; set; }
}

/// <summary>Raised once a page is shown.</summary>
public class NavigatedEventArgs : RoutedEventArgs
{
    public NavigatedEventArgs(RoutedEvent routedEvent, object source, object page)
        : base(routedEvent, source)
    {
        Page = page;
    }

    /// <summary>The page instance now shown.</summary>
    public object Page { get; }
}
