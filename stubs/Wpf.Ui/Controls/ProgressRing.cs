// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>
/// A ring that turns while <see cref="IsIndeterminate"/>, and otherwise fills to
/// <see cref="Progress"/> percent.
/// </summary>
[TemplatePart(Name = "PART_Ring", Type = typeof(Ellipse))]
public class ProgressRing : Control
{
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ProgressRing),
            new PropertyMetadata(0d, (d, _) => ((ProgressRing)d).UpdateRing()));

    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(false, (d, _) => ((ProgressRing)d).UpdateRing()));

    private Ellipse? _ring;

    static ProgressRing()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
    }

    public ProgressRing()
    {
        ThemeResources.EnsureInstalled();
    }

    /// <summary>Percent done, 0 to 100.</summary>
    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _ring = GetTemplateChild("PART_Ring") as Ellipse;
        UpdateRing();
    }

    private void UpdateRing()
    {
        if (_ring == null) return;
        // Dash lengths count in stroke thicknesses: the whole circle is about π·(size − stroke) / stroke.
        var circle = Math.PI * (_ring.Width - _ring.StrokeThickness) / _ring.StrokeThickness;
        var filled = IsIndeterminate ? circle / 4 : circle * Math.Clamp(Progress, 0, 100) / 100;
        _ring.StrokeDashArray = new DoubleCollection { filled, circle };
    }
}
