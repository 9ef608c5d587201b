// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>
/// A short message with a title and an icon, shown in a <see cref="SnackbarPresenter"/> for
/// <see cref="Timeout"/>. Its template's border is named CardBorder.
/// </summary>
[TemplatePart(Name = "PART_CloseButton", Type = typeof(System.Windows.Controls.Button))]
public class Snackbar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(object), typeof(Snackbar), new PropertyMetadata(null));

    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Snackbar),
            new PropertyMetadata(ControlAppearance.Secondary));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(Snackbar), new PropertyMetadata(null));

    public static readonly DependencyProperty TimeoutProperty =
        DependencyProperty.Register(nameof(Timeout), typeof(TimeSpan), typeof(Snackbar),
            new PropertyMetadata(TimeSpan.FromSeconds(2)));

    private readonly SnackbarPresenter _presenter;

    static Snackbar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));
    }

    public Snackbar(SnackbarPresenter presenter)
    {
        ThemeResources.EnsureInstalled();
        _presenter = presenter;
    }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public TimeSpan Timeout
    {
        get => (TimeSpan)GetValue(TimeoutProperty);
        set => SetValue(TimeoutProperty, value);
    }

    /// <summary>Queues this snackbar in its presenter.</summary>
    public void Show() => _presenter.Enqueue(this);

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_CloseButton") is System.Windows.Controls.Button close)
            close.Click += (_, _) => _presenter.Dismiss(this);
    }
}
