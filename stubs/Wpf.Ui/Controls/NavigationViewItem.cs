// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

/// <summary>
/// A menu entry of a <see cref="NavigationView"/>: an icon, a title and the page it opens when
/// clicked. The entry of the page shown is marked (IsActive, see the template).
/// </summary>
public class NavigationViewItem : ButtonBase
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(NavigationViewItem), new PropertyMetadata(null));

    public static readonly DependencyProperty TargetPageTypeProperty =
        DependencyProperty.Register(nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem), new PropertyMetadata(null));

    private static readonly DependencyPropertyKey IsActivePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

    internal static readonly DependencyProperty IsActiveProperty = IsActivePropertyKey.DependencyProperty;

    static NavigationViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
    }

    public NavigationViewItem()
    {
    }

    public NavigationViewItem(string name, SymbolRegular icon, Type targetPageType)
    {
        Content = name;
        Icon = new SymbolIcon(icon);
        TargetPageType = targetPageType;
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Type? TargetPageType
    {
        get => (Type?)GetValue(TargetPageTypeProperty);
        set => SetValue(TargetPageTypeProperty, value);
    }

    internal bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActivePropertyKey, value);
    }
}
