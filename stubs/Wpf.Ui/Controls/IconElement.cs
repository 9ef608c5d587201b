// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>The base of the icons: an element that draws one child and has a foreground.</summary>
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(IconElement),
            new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits));

    private UIElement? _child;

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected abstract UIElement InitializeChildren();

    private UIElement Child
    {
        get
        {
            if (_child == null)
            {
                _child = InitializeChildren();
                AddVisualChild(_child);
            }
            return _child;
        }
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 ? Child : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size availableSize)
    {
        Child.Measure(availableSize);
        return Child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Child.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
