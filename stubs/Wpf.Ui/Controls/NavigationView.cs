// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

public enum NavigationViewPaneDisplayMode
{
    Left,
}

/// <summary>
/// A menu of <see cref="NavigationViewItem"/>s on the left (<see cref="MenuItemsSource"/>, and
/// <see cref="FooterMenuItemsSource"/> at its bottom) and the page of the chosen item beside it. Pages come from the service provider handed to
/// <see cref="SetServiceProvider"/>, or are created with their parameterless constructor.
/// </summary>
[TemplatePart(Name = "PART_MenuItems", Type = typeof(ItemsControl))]
[TemplatePart(Name = "PART_FooterMenuItems", Type = typeof(ItemsControl))]
[TemplatePart(Name = "PART_Frame", Type = typeof(Frame))]
public class NavigationView : Control
{
    public static readonly DependencyProperty MenuItemsSourceProperty =
        DependencyProperty.Register(nameof(MenuItemsSource), typeof(IEnumerable), typeof(NavigationView),
            new PropertyMetadata(null, (d, _) => ((NavigationView)d).UpdateItemsSources()));

    public static readonly DependencyProperty FooterMenuItemsSourceProperty =
        DependencyProperty.Register(nameof(FooterMenuItemsSource), typeof(IEnumerable), typeof(NavigationView),
            new PropertyMetadata(null, (d, _) => ((NavigationView)d).UpdateItemsSources()));

    public static readonly DependencyProperty PaneDisplayModeProperty =
        DependencyProperty.Register(nameof(PaneDisplayMode), typeof(NavigationViewPaneDisplayMode), typeof(NavigationView),
            new PropertyMetadata(NavigationViewPaneDisplayMode.Left));

    public static readonly RoutedEvent SelectionChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(SelectionChanged), RoutingStrategy.Bubble,
            typeof(TypedEventHandler<NavigationView, RoutedEventArgs>), typeof(NavigationView));

    public static readonly RoutedEvent NavigatingEvent =
        EventManager.RegisterRoutedEvent(nameof(Navigating), RoutingStrategy.Bubble,
            typeof(TypedEventHandler<NavigationView, NavigatingCancelEventArgs>), typeof(NavigationView));

    public static readonly RoutedEvent NavigatedEvent =
        EventManager.RegisterRoutedEvent(nameof(Navigated), RoutingStrategy.Bubble,
            typeof(TypedEventHandler<NavigationView, NavigatedEventArgs>), typeof(NavigationView));

    private IServiceProvider? _serviceProvider;
    private ItemsControl? _menu;
    private ItemsControl? _footer;
    private Frame? _frame;
    private object? _pendingPage;

    static NavigationView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));
    }

    public NavigationView()
    {
        ThemeResources.EnsureInstalled();
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
    }

    public event TypedEventHandler<NavigationView, RoutedEventArgs> SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    public event TypedEventHandler<NavigationView, NavigatingCancelEventArgs> Navigating
    {
        add => AddHandler(NavigatingEvent, value);
        remove => RemoveHandler(NavigatingEvent, value);
    }

    public event TypedEventHandler<NavigationView, NavigatedEventArgs> Navigated
    {
        add => AddHandler(NavigatedEvent, value);
        remove => RemoveHandler(NavigatedEvent, value);
    }

    public IEnumerable? MenuItemsSource
    {
        get => (IEnumerable?)GetValue(MenuItemsSourceProperty);
        set => SetValue(MenuItemsSourceProperty, value);
    }

    public IEnumerable? FooterMenuItemsSource
    {
        get => (IEnumerable?)GetValue(FooterMenuItemsSourceProperty);
        set => SetValue(FooterMenuItemsSourceProperty, value);
    }

    public NavigationViewPaneDisplayMode PaneDisplayMode
    {
        get => (NavigationViewPaneDisplayMode)GetValue(PaneDisplayModeProperty);
        set => SetValue(PaneDisplayModeProperty, value);
    }

    /// <summary>The entry of the page shown, if the page has one.</summary>
    public NavigationViewItem? SelectedItem { get; private set; }

    /// <summary>Pages are asked of this provider first.</summary>
    public void SetServiceProvider(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    /// <summary>
    /// Shows a page of <paramref name="pageType"/>, unless a Navigating handler cancels. Gives
    /// whether the page is shown.
    /// </summary>
    public bool Navigate(Type pageType)
    {
        var navigating = new NavigatingCancelEventArgs(NavigatingEvent, this, pageType);
        RaiseEvent(navigating);
        if (navigating.Cancel) return false;

        var page = _serviceProvider?.GetService(pageType) ?? Activator.CreateInstance(pageType)
            ?? throw new InvalidOperationException($"No page of type {pageType} could be made.");
        ShowPage(page);

        var item = AllItems().FirstOrDefault(i => i.TargetPageType == pageType);
        if (!ReferenceEquals(item, SelectedItem))
        {
            if (SelectedItem != null) SelectedItem.IsActive = false;
            SelectedItem = item;
            if (item != null) item.IsActive = true;
            RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
        }

        RaiseEvent(new NavigatedEventArgs(NavigatedEvent, this, page));
        return true;
    }

    public override void OnApplyTemplate()
    {
        if (_frame != null) _frame.Navigated -= Frame_Navigated;
        base.OnApplyTemplate();
        _menu = GetTemplateChild("PART_MenuItems") as ItemsControl;
        _footer = GetTemplateChild("PART_FooterMenuItems") as ItemsControl;
        _frame = GetTemplateChild("PART_Frame") as Frame;
        UpdateItemsSources();
        if (_frame != null)
        {
            _frame.Navigated += Frame_Navigated;
            if (_pendingPage != null) ShowPage(_pendingPage);
        }
    }

    private void ShowPage(object page)
    {
        if (_frame == null)
        {
            _pendingPage = page;
            return;
        }
        _pendingPage = null;
        _frame.Navigate(page);
    }

    // Only the page shown is kept: the frame's journal would hold every page visited.
    private void Frame_Navigated(object sender, NavigationEventArgs e)
    {
        while (_frame!.CanGoBack) _frame.RemoveBackEntry();
    }

    private void UpdateItemsSources()
    {
        if (_menu != null) _menu.ItemsSource = MenuItemsSource;
        if (_footer != null) _footer.ItemsSource = FooterMenuItemsSource;
    }

    private IEnumerable<NavigationViewItem> AllItems() =>
        (MenuItemsSource?.OfType<NavigationViewItem>() ?? [])
            .Concat(FooterMenuItemsSource?.OfType<NavigationViewItem>() ?? []);

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not NavigationViewItem { TargetPageType: { } pageType } item) return;
        var owner = ItemsControl.ItemsControlFromItemContainer(item);
        if (owner == null || (!ReferenceEquals(owner, _menu) && !ReferenceEquals(owner, _footer))) return;
        e.Handled = true;
        Navigate(pageType);
    }
}
