/*
 * Lays out physical drive cards in one or two columns. MeasureOverride and ArrangeOverride both
 * use ColumnsFor and the same card-width formula, but each works from its own width, so the
 * layouts match only when the final width equals the measured width. Only measuring records
 * CurrentColumns and CurrentCardWidth. When no PhysicalDriveCardView children are present, any
 * other children are stacked vertically at their own desired size. Each row is as tall as its
 * tallest card, and Gap separates both rows and columns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QuaveMex.App.Views.Controls;

// Layout dedicado das tabelas de disco: cards largos por fileira e uma segunda coluna quando o espaco acomoda.
public sealed class DriveCardsPanel : Panel
{
    /// <summary>
    /// AffectsMeasure makes any change to this value trigger a new measure and arrange pass.
    /// </summary>
    public static readonly DependencyProperty MinCardWidthProperty = DependencyProperty.Register(
        nameof(MinCardWidth),
        typeof(double),
        typeof(DriveCardsPanel),
        new FrameworkPropertyMetadata(400d, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap),
        typeof(double),
        typeof(DriveCardsPanel),
        new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty SingleCardMaxWidthProperty = DependencyProperty.Register(
        nameof(SingleCardMaxWidth),
        typeof(double),
        typeof(DriveCardsPanel),
        new FrameworkPropertyMetadata(760d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinCardWidth
    {
        get => (double)GetValue(MinCardWidthProperty);
        set => SetValue(MinCardWidthProperty, value);
    }
    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }
    public double SingleCardMaxWidth
    {
        get => (double)GetValue(SingleCardMaxWidthProperty);
        set => SetValue(SingleCardMaxWidthProperty, value);
    }
    // Quantidade de colunas efetivas.
    public int CurrentColumns { get; private set; } = 1;

    /// <summary>
    /// A second column needs at least two cards and room for two minimum-width cards plus one gap.
    /// For example, 3 cards at width 820 with min 400 and gap 14 need 814, so the result is 2; a
    /// single card always gets 1.
    /// </summary>
    public static int ColumnsFor(int cardCount, double availableWidth, double minCardWidth, double gap)
        => cardCount >= 2 && availableWidth >= minCardWidth * 2 + gap ? 2 : 1;

    public double CurrentCardWidth { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width, such as inside a horizontally scrolling parent, falls back to a
        // fixed 960 so that the column rule still has a number to work with.
        var availableWidth = double.IsInfinity(availableSize.Width) ? 960d : availableSize.Width;
        var cards = InternalChildren.OfType<PhysicalDriveCardView>().ToList();
        if (cards.Count == 0)
        {
            var totalHeight = 0d;
            var widestChild = 0d;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(availableWidth, double.PositiveInfinity));
                totalHeight += child.DesiredSize.Height;
                widestChild = Math.Max(widestChild, child.DesiredSize.Width);
            }
            CurrentColumns = 1;
            CurrentCardWidth = widestChild;
            // The fallback stack reports its widest child, clamped to the available width.
            return new Size(Math.Min(availableWidth, widestChild), totalHeight);
        }

        var columns = ColumnsFor(cards.Count, availableWidth, MinCardWidth, Gap);
        // With two columns the gap is shared out, for example (820 - 14) / 2 = 403. A single card
        // is capped at SingleCardMaxWidth instead of stretching.
        var cardWidth = columns == 2
            ? Math.Floor((availableWidth - Gap) / 2d)
            : Math.Min(availableWidth, SingleCardMaxWidth);
        CurrentColumns = columns;
        CurrentCardWidth = cardWidth;
        var cardRowsHeight = 0d;
        for (var row = 0; row * columns < cards.Count; row++)
        {
            var rowHeight = 0d;
            for (var column = 0; column < columns && row * columns + column < cards.Count; column++)
            {
                var card = cards[row * columns + column];
                card.Measure(new Size(cardWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, card.DesiredSize.Height);
            }
            // The gap is added only above the second and later rows, so no trailing gap is
            // counted.
            cardRowsHeight += rowHeight + (row > 0 ? Gap : 0);
        }
        // Two columns claim the whole width, while a single column reports only the capped card
        // width.
        return new Size(columns == 2 ? availableWidth : cardWidth, cardRowsHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var cards = InternalChildren.OfType<PhysicalDriveCardView>().ToList();
        if (cards.Count == 0)
        {
            var y = 0d;
            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(new Rect(0, y, child.DesiredSize.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height;
            }
            return finalSize;
        }

        // Columns are recomputed from the arranged width, and CurrentColumns and CurrentCardWidth
        // are not updated here.
        var columns = ColumnsFor(cards.Count, finalSize.Width, MinCardWidth, Gap);
        var cardWidth = columns == 2
            ? Math.Floor((finalSize.Width - Gap) / 2d)
            : Math.Min(finalSize.Width, SingleCardMaxWidth);
        var rowTop = 0d;
        for (var row = 0; row * columns < cards.Count; row++)
        {
            var rowHeight = 0d;
            for (var column = 0; column < columns && row * columns + column < cards.Count; column++)
            {
                var card = cards[row * columns + column];
                // Cards are measured again at the arrange width so that row heights match the
                // width actually used.
                card.Measure(new Size(cardWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, card.DesiredSize.Height);
            }
            for (var column = 0; column < columns && row * columns + column < cards.Count; column++)
            {
                var card = cards[row * columns + column];
                // The second column starts at cardWidth + Gap, for example 403 + 14 = 417.
                card.Arrange(new Rect(column * (cardWidth + Gap), rowTop, cardWidth, rowHeight));
            }
            rowTop += rowHeight + Gap;
        }
        return finalSize;
    }
}
