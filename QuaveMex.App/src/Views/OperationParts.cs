/*
 * Builds the WPF pieces that operation views are assembled from: wrapped text labels,
 * tone-coloured banners and chips, shadowed cards, item and stage rows, summary tiles, collapsible
 * groups and an animated progress bar. Each builder is static and returns a new element tree.
 * Colours come either from Palette, which maps an OpTone to surface, text, border and bar brushes,
 * or from three shared frozen brushes, so a given tone looks the same wherever it is used. Larger
 * builders compose smaller ones: Label produces most of the text, Card wraps Group and
 * NoteWithAction, and ItemRow embeds Chip. Group and IndeterminateBar set automation identifiers
 * from the public constants so UI automation can locate them.
 */
namespace QuaveMex.App.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using VerticalAlignment = System.Windows.VerticalAlignment;

internal static class OperationParts
{
    /// <summary>
    /// The hex values are internal so other code can reuse the same three colours that the shared
    /// brushes below are built from.
    /// </summary>
    internal const string TextHex = "#151515";
    internal const string MutedHex = "#59616E";
    internal const string BodyHex = "#374151";

    /// <summary>
    /// Group prepends GroupIdPrefix to its id, and IndeterminateBar stamps IndeterminateBarId on
    /// its track; both become automation identifiers.
    /// </summary>
    public const string GroupIdPrefix = "OperationGroup.";
    public const string IndeterminateBarId = "OperationIndeterminateBar";

    /// <summary>
    /// Every element built here shares these brushes, and B freezes them. Any attempt to change
    /// their colour therefore throws, while assigning a different brush to an element's property is
    /// still fine.
    /// </summary>
    private static readonly SolidColorBrush Text = B(TextHex);

    private static readonly SolidColorBrush Muted = B(MutedHex);

    private static readonly SolidColorBrush Body = B(BodyHex);

    /// <summary>
    /// Parses the colour string with the invariant culture and freezes the result. Each call
    /// allocates a new brush, so every Palette call creates four brushes.
    /// </summary>
    private static SolidColorBrush B(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromInvariantString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Any tone without its own arm, OpTone.Neutral included, gets the grey set. The tuple order is
    /// surface, text, border, bar, and callers that don't need the bar discard it by position.
    /// </summary>
    public static (Brush Surface, Brush Text, Brush Line, Brush Bar) Palette(OpTone tone)
    {
        return tone switch
        {
            OpTone.Ok => (B("#EAF6EC"), B("#237A3B"), B("#CDE9D0"), B("#2E9455")),
            OpTone.Warn => (B("#FFF3E8"), B("#B54708"), B("#F6CFA8"), B("#E0761B")),
            OpTone.Bad => (B("#FEF1F0"), B("#B42318"), B("#F2B8B5"), B("#D92D20")),
            OpTone.Info => (B("#EEF2F6"), B("#4A5A6A"), B("#D5DDE6"), B("#8AA0B4")),
            _ => (B("#F1F2F4"), B("#4B5563"), B("#E1E4E8"), B("#B8BEC7")),
        };
    }

    /// <summary>
    /// Each alias wins over its plain counterpart. For example, Label("x", size: 12, fontSize: 16)
    /// renders at 16, and a non-null marginOverride ignores margin.
    /// </summary>
    public static TextBlock Label(
        string text,
        double size = 13.5,
        Brush? foreground = null,
        FontWeight? weight = default,
        Thickness? margin = default,
        double? fontSize = null, FontWeight? fontWeight = null, Thickness? marginOverride = null)
    {
        // Null optional arguments become the shared Text brush, Normal weight and zero margin, so
        // passing null is the same as omitting them. fontSize, fontWeight and marginOverride are
        // the names some flows pass size, weight and margin under.
        return new TextBlock
        {
            Text = text,
            FontSize = fontSize ?? size,
            Foreground = foreground ?? Text,
            FontWeight = fontWeight ?? weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = marginOverride ?? margin ?? new Thickness(0),
        };
    }

    public static TextBlock Muted12(string text, Thickness? margin = default)
    {
        // Passing weight as default leaves it null, so Label falls back to Normal weight; the text
        // is drawn in the shared muted colour at 12.5.
        return Label(text, size: 12.5, foreground: Muted, weight: default, margin: margin);
    }

    /// <summary>
    /// The title is drawn in the tone's text colour and the border in its line colour. The bar
    /// brush is not used here.
    /// </summary>
    public static FrameworkElement Banner(OpTone tone, string title, string? subtitle = null)
    {
        var (surface, text, line, _) = Palette(tone);
        var panel = new StackPanel();
        panel.Children.Add(Label(
            title,
            size: 17,
            foreground: text,
            weight: FontWeights.SemiBold,
            margin: default));

        // A null, empty or whitespace-only subtitle adds no second line, so the banner is only as
        // tall as its title.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            panel.Children.Add(Label(
                subtitle,
                size: 13,
                foreground: Body,
                weight: default,
                margin: new Thickness(0, 3, 0, 0)));
        }

        return new Border
        {
            Background = surface,
            BorderBrush = line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 10),
            Child = panel,
        };
    }

    /// <summary>
    /// Every content element is moved into the card's inner panel. A WPF element can have only one
    /// logical parent, so an element that already sits in another panel throws when added.
    /// </summary>
    public static FrameworkElement Card(
        IEnumerable<UIElement> content,
        OpTone? stripe = default,
        OpTone surface = OpTone.Neutral,
        bool tinted = false,
        bool warningBorder = false, bool muted = false, bool silentChip = false, OpTone? Accent = null)
    {
        // warningBorder, muted and silentChip are the names some flows pass tinted under, and
        // Accent the stripe.
        tinted |= warningBorder || muted || silentChip;
        stripe ??= Accent;
        // The wider left margin of 24 clears the 5-pixel stripe when one is drawn; without a
        // stripe the margin drops to 18.
        var inner = new StackPanel
        {
            Margin = new Thickness(stripe is null ? 18 : 24, 14, 18, 14),
        };
        foreach (var element in content)
        {
            inner.Children.Add(element);
        }

        var grid = new Grid();
        // The stripe and the content share the grid's single cell. The stripe is added first so
        // the content renders over it, and its left-only corner radius of 12 matches the card's
        // outer corners.
        if (stripe is { } tone)
        {
            grid.Children.Add(new Border
            {
                Width = 5,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Palette(tone).Bar,
                CornerRadius = new CornerRadius(12, 0, 0, 12),
            });
        }

        grid.Children.Add(inner);

        // surface matters only when the card is tinted. Tinted with Warn gives a warm background
        // and border, tinted with any other tone gives light grey, and an untinted card is white
        // with a grey border regardless of surface.
        var border = new Border
        {
            Background = tinted
                ? surface == OpTone.Warn ? B("#FFF7EC") : B("#F7F9FB")
                : Brushes.White,
            BorderBrush = tinted
                ? surface == OpTone.Warn ? B("#F6CFA8") : B("#E4E8EC")
                : B("#E4E6E9"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.08,
                BlurRadius = 14,
                ShadowDepth = 2,
            },
        };
        return border;
    }

    public static FrameworkElement CardTitle(string title)
    {
        return Label(
            title,
            size: 15.5,
            foreground: Text,
            weight: FontWeights.SemiBold,
            margin: new Thickness(0, 0, 0, 6));
    }

    public static FrameworkElement LabelRow(string label, string text)
    {
        // The label column is fixed at 124 pixels, so values line up across consecutive rows and
        // wrap within the remaining width.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The positional 12.5 and Muted fill size and foreground.
        grid.Children.Add(Label(
            label,
            12.5,
            Muted,
            weight: FontWeights.SemiBold));
        var value = Label(text);
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>
    /// Paints the first occurrence of each given phrase in <c>SemiBold</c>, in place.
    /// </summary>
    /// <remarks>
    /// Phrases are matched case-insensitively. Overlapping matches resolve in favour of the one that
    /// starts first. When nothing matches, the plain text is returned unchanged.
    /// </remarks>
    public static TextBlock RichLabel(
        string text,
        IReadOnlyList<string> phrases,
        double size = 13.5,
        Thickness? margin = default)
    {
        var block = Label(text, size: size, foreground: null, weight: default, margin: margin);
        // IndexOf finds each phrase once, which is why only the first occurrence is bold. OrderBy
        // is stable, so phrases at the same index keep their given order. Example: in "Stop the
        // service now", the phrases "service" and "the service" sit at 9 and 5. After sorting,
        // "the service" is emitted bold after "Stop ", cursor moves to 16, "service" at 9 is
        // skipped, and " now" is the tail.
        var matches = phrases
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => (Phrase: p, Index: text.IndexOf(p, StringComparison.OrdinalIgnoreCase)))
            .Where(m => m.Index >= 0)
            .OrderBy(m => m.Index)
            .ToList();
        if (matches.Count == 0)
        {
            return block;
        }

        // Clearing Text drops the single run that Label created, so the inlines rebuilt below are
        // the block's only content.
        block.Text = string.Empty;
        var cursor = 0;
        foreach (var (phrase, index) in matches)
        {
            if (index < cursor)
            {
                continue;
            }

            if (index > cursor)
            {
                block.Inlines.Add(new Run(text[cursor..index]));
            }

            // The bold run copies characters from text rather than from phrase, so it keeps the
            // text's own casing when the match was case-insensitive.
            block.Inlines.Add(new Run(text.Substring(index, phrase.Length)) { FontWeight = FontWeights.SemiBold });
            cursor = index + phrase.Length;
        }

        if (cursor < text.Length)
        {
            block.Inlines.Add(new Run(text[cursor..]));
        }

        return block;
    }

    public static FrameworkElement Bullet(
        string text,
        double size = 13.5,
        Thickness? margin = default)
    {
        // Without a margin the bullet gets 2 pixels above and below. The dot uses the same font
        // size as the text so the two stay on one baseline.
        var grid = new Grid
        {
            Margin = margin ?? new Thickness(0, 2, 0, 2),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var dot = new TextBlock
        {
            Text = "•",
            FontSize = size,
            Foreground = Muted,
        };
        grid.Children.Add(dot);

        var block = Label(text, size: size);
        Grid.SetColumn(block, 1);
        grid.Children.Add(block);
        return grid;
    }

    public static FrameworkElement Chip(string text, OpTone tone)
    {
        var (surface, foreground, line, _) = Palette(tone);
        // Top alignment and the 8-pixel left gap keep the chip beside the first line of a wrapping
        // neighbour, as in ItemRow's auto-width column.
        return new Border
        {
            Background = surface,
            BorderBrush = line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 2, 0, 0),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = foreground,
            },
        };
    }

    public static FrameworkElement ItemRow(
        OpTone tone,
        string name,
        string source,
        string chipText,
        string detail,
        bool last,
        string? leadingGlyph = null)
    {
        // An explicit leadingGlyph overrides the tone. Otherwise Ok gets a check mark, Neutral and
        // Info a dash, and every other tone an exclamation mark. The glyph is always drawn in the
        // tone's text colour.
        var glyph = leadingGlyph ?? tone switch
        {
            OpTone.Ok => "✓",
            OpTone.Neutral or OpTone.Info => "–",
            _ => "!",
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyphBlock = new TextBlock
        {
            Text = glyph,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = Palette(tone).Text,
            VerticalAlignment = VerticalAlignment.Top,
        };
        grid.Children.Add(glyphBlock);

        var text = new StackPanel();
        text.Children.Add(Label(
            name,
            size: 14,
            foreground: Text,
            weight: FontWeights.SemiBold));
        text.Children.Add(Label(source, 12.5, Muted));
        // Detail is added only when it has visible characters.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            text.Children.Add(Label(detail, 12.5, Body, margin: new Thickness(0, 2, 0, 0)));
        }

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The chip test is IsNullOrEmpty, so whitespace-only chipText still produces a chip,
        // unlike detail above.
        if (!string.IsNullOrEmpty(chipText))
        {
            var chip = Chip(chipText, tone);
            Grid.SetColumn(chip, 2);
            grid.Children.Add(chip);
        }

        // last removes the bottom separator, so the final row of a list has no trailing line.
        return new Border
        {
            BorderBrush = B("#EEF0F2"),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
            Padding = new Thickness(0, 7, 0, 7),
            Child = grid,
        };
    }

    /// <summary>
    /// <paramref name="id"/> is the stable part of the automation identifier; GroupIdPrefix is
    /// prepended here, once, so callers never have to add it themselves.
    /// </summary>
    public static FrameworkElement Group(
        string id,
        string title,
        string note,
        IReadOnlyList<UIElement> rows,
        string preview,
        OpTone stripe = OpTone.Neutral,
        int expandUpTo = 5)
    {
        // With the default expandUpTo of 5, five rows start expanded and six start collapsed. When
        // collapsed, the preview line summarises the hidden rows.
        var expanded = rows.Count <= expandUpTo;
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 2) };
        header.Children.Add(Label(
            title,
            size: 15.5,
            foreground: Text,
            weight: FontWeights.SemiBold));
        var previewBlock = Muted12(preview, new Thickness(0, 2, 0, 0));
        previewBlock.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        header.Children.Add(previewBlock);

        var body = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        if (!string.IsNullOrWhiteSpace(note))
        {
            body.Children.Add(Label(
                note,
                12.5,
                Muted,
                default,
                new Thickness(0, 0, 0, 4)));
        }

        foreach (var row in rows)
        {
            body.Children.Add(row);
        }

        var expander = new Expander
        {
            Header = header,
            Content = body,
            IsExpanded = expanded,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // These handlers keep the preview visible only while the body is hidden, matching the
        // initial state set above.
        expander.Expanded += (_, _) => previewBlock.Visibility = Visibility.Collapsed;
        expander.Collapsed += (_, _) => previewBlock.Visibility = Visibility.Visible;
        AutomationProperties.SetAutomationId(expander, GroupIdPrefix + id);
        // The expander is placed in an untinted card, with the stripe coloured by the group's
        // tone.
        return Card(new[] { expander }, stripe);
    }

    public static FrameworkElement StageRow(
        StageVisual visual,
        string title,
        string stateText)
    {
        // The Brush casts give all four switch arms one tuple type. Active rows use the Warn text
        // colour and SemiBold for both title and state; Done uses the Ok colour; Skipped and
        // pending rows use greys.
        var (glyph, glyphBrush, titleBrush, stateBrush, weight) = visual switch
        {
            StageVisual.Done => ("✓", (Brush)Palette(OpTone.Ok).Text, Text, (Brush)Muted, FontWeights.Normal),
            StageVisual.Active => ("●", Palette(OpTone.Warn).Text, Text, Palette(OpTone.Warn).Text, FontWeights.SemiBold),
            StageVisual.Skipped => ("–", B("#8E96A3"), Muted, (Brush)Muted, FontWeights.Normal),
            _ => ("○", B("#8E96A3"), B("#5F6672"), (Brush)Muted, FontWeights.Normal),
        };

        var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock
        {
            Text = glyph,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = glyphBrush,
        });

        var titleBlock = Label(title, 14, titleBrush, weight);
        Grid.SetColumn(titleBlock, 1);
        grid.Children.Add(titleBlock);

        var stateBlock = Label(
            stateText,
            size: 12.5,
            foreground: stateBrush,
            weight: weight,
            margin: new Thickness(10, 0, 0, 0));
        Grid.SetColumn(stateBlock, 2);
        grid.Children.Add(stateBlock);
        return grid;
    }

    public static FrameworkElement Tiles(IReadOnlyList<(string Title, string Value, OpTone Tone)> tiles)
    {
        // Rows = 1 gives each tile an equal share of one row. Each tile has an 8-pixel right
        // margin, and the grid's -8 right margin cancels the last tile's gap so the row ends flush
        // with the content edge.
        var grid = new UniformGrid
        {
            Rows = 1,
            Margin = new Thickness(0, 0, -8, 10),
        };

        foreach (var (tileTitle, tileValue, tone) in tiles)
        {
            var (surface, text, line, _) = Palette(tone);
            var panel = new StackPanel();
            panel.Children.Add(Label(
                tileTitle,
                size: 12.5,
                foreground: Muted,
                weight: FontWeights.SemiBold));
            panel.Children.Add(Label(
                tileValue,
                size: 20,
                foreground: text,
                weight: FontWeights.SemiBold));
            grid.Children.Add(new Border
            {
                Background = surface,
                BorderBrush = line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(12, 8, 12, 8),
                Child = panel,
            });
        }

        return grid;
    }

    /// <summary>
    /// Returns the animated bar with its caption below it; the caption block is handed out so the
    /// caller can update its text later.
    /// </summary>
    public static FrameworkElement IndeterminateBar(string caption, out TextBlock captionBlock)
    {
        // The indicator starts offset 230 pixels to the right; the animation replaces this value
        // once the track loads.
        var move = new TranslateTransform(230, 0);
        var indicator = new Border
        {
            Width = 170,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = B("#F28C16"),
            CornerRadius = new CornerRadius(3),
            RenderTransform = move,
        };
        var track = new Grid
        {
            Height = 6,
            Background = B("#EEF0F3"),
            ClipToBounds = true,
        };
        track.Children.Add(indicator);
        // The sweep starts at -170, fully off the left edge because the indicator is 170 wide, and
        // ends at the track width or 400, whichever is larger. For a 300-pixel track it runs to
        // 400, past the clipped right edge. The width is read once at Loaded, so later resizes
        // keep the old end point.
        track.Loaded += (_, _) =>
            move.BeginAnimation(
                TranslateTransform.XProperty,
                new DoubleAnimation(-170, Math.Max(track.ActualWidth, 400), TimeSpan.FromSeconds(1.6))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                });
        // Passing null removes the running animation. If the track loads again, the Loaded handler
        // starts a fresh sweep.
        track.Unloaded += (_, _) =>
            move.BeginAnimation(TranslateTransform.XProperty, null);
        AutomationProperties.SetAutomationId(track, OperationParts.IndeterminateBarId);
        // The automation name is set only from the initial caption; later changes to
        // captionBlock's text do not update it.
        AutomationProperties.SetName(track, caption);

        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 2, 0, 6),
            Child = track,
        });
        captionBlock = Muted12(caption);
        stack.Children.Add(captionBlock);
        return stack;
    }

    /// <summary>
    /// The content is moved into the panel with the same single-parent rule as Card, and the
    /// expander always starts collapsed.
    /// </summary>
    public static FrameworkElement Details(string header, IEnumerable<UIElement> content)
    {
        var panel = new StackPanel { Margin = new Thickness(4, 6, 0, 4) };
        foreach (var element in content)
        {
            panel.Children.Add(element);
        }

        return new Expander
        {
            Header = new TextBlock { Text = header, FontSize = 13, Foreground = Text },
            Content = panel,
            Margin = new Thickness(6, 0, 0, 10),
            IsExpanded = false,
        };
    }

    /// <summary>
    /// The given button is changed in place: its alignment, margin and grid column are overwritten.
    /// It must not already have a parent.
    /// </summary>
    public static FrameworkElement NoteWithAction(string title, string text, Button action)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var panel = new StackPanel();
        panel.Children.Add(CardTitle(title));
        panel.Children.Add(Label(text, 13));
        grid.Children.Add(panel);

        action.VerticalAlignment = VerticalAlignment.Center;
        action.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(action, 1);
        grid.Children.Add(action);

        // A tinted Warn surface gives the note its warm background and border, and passing no
        // stripe keeps the narrower left margin.
        return Card(new[] { grid }, stripe: null, surface: OpTone.Warn, tinted: true);
    }
}
