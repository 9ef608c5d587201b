// A stand-in for the Wpf.Ui library (not the real one), written from the program's callers.
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>Content on a rounded panel of the theme's card colours.</summary>
public class Card : ContentControl
{
    static Card()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
    }

    public Card()
    {
        ThemeResources.EnsureInstalled();
    }
}
