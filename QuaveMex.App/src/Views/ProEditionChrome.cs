using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaveMex.App.Views;

/// <summary>
/// The "PRO" badge laid over a locked card's top right corner. It takes no clicks, so the card
/// under it still opens the Pro offer.
/// </summary>
public sealed class ProEditionChrome : Border
{
    public ProEditionChrome()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 8, 8, 0);
        Padding = new Thickness(8, 2, 8, 2);
        CornerRadius = new CornerRadius(8);
        Background = new SolidColorBrush(Color.FromRgb(0xF2, 0x8C, 0x16));
        IsHitTestVisible = false;
        Child = new TextBlock
        {
            Text = "PRO",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        };
    }
}
