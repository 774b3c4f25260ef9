using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuaveMex.App.Views;

internal partial class OperationShellWindow : Window
{
    public bool AllowClose { get; set; } = true;

    // Ab dieser Nutzhöhe (Arbeitsbereich minus Titelleiste) schaltet das Fenster in den
    // kompakten Modus — Hülle und typische Wizard-Inhalte passen dann auch auf niedrig
    // auflösende Displays ohne manuelles Verschieben.
    private const double CompactBelowHeight = 600;

    public OperationShellWindow()
    {
        InitializeComponent();
        var workArea = SystemParameters.WorkArea;
        // The window is capped at 94% of the work area in each direction. On a 1080-high work area
        // that gives floor(1015.2) = 1015.
        MaxHeight = Math.Floor(workArea.Height * 0.94);
        MaxWidth = Math.Floor(workArea.Width * 0.94);
        // Minimum and initial size are clamped to the new maximum so that a XAML minimum larger
        // than a small screen cannot push the window off the work area.
        MinHeight = Math.Min(MinHeight, MaxHeight);
        MinWidth = Math.Min(MinWidth, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
        Width = Math.Min(Width, MaxWidth);
        // Compact mode is decided once, from the capped height. For example, a work area of 630
        // gives a MaxHeight of 592, which is below 600 and therefore compact.
        ApplyCompact(MaxHeight < CompactBelowHeight);
    }

    /// <summary>Kompaktmodus aktiv (geringe Bildschirmhöhe).</summary>
    public bool IsCompact { get; private set; }

    /// <summary>Dichtere Hülle für niedrig auflösende Displays.</summary>
    public void ApplyCompact(bool compact)
    {
        IsCompact = compact;
        HeaderIcon.Width = HeaderIcon.Height = compact ? 32 : 44;
        HeaderIcon.Margin = new Thickness(0, 0, compact ? 10 : 14, 0);
        HeaderTitle.FontSize = compact ? 20 : 24;
        HeaderSubtitle.FontSize = compact ? 12.5 : 13.0;
        StepPanel.Margin = new Thickness(0, compact ? 8 : 12, -8, 0);
        // Chips that already exist take the padding for the new mode; SetSteps applies the same
        // padding to chips created later.
        foreach (var border in StepPanel.Children.OfType<Border>())
            border.Padding = ChipPadding;
    }

    private Thickness ChipPadding => IsCompact ? new Thickness(6, 4, 6, 4) : new Thickness(6, 8, 6, 8);

    /// <summary>
    /// Passt die Fensterhöhe an die gemessene Inhaltshöhe an (höchstens bis zur Maximalhöhe)
    /// und schaltet danach auf manuelle Größe zurück.
    /// </summary>
    public void FitToContent()
    {
        SizeToContent = SizeToContent.Height;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // By the time this ContextIdle callback runs, a later call may already have reset
            // SizeToContent (for example to Manual); in that case the stale measurement is
            // skipped.
            if (SizeToContent != SizeToContent.Height)
                return;
            var measured = ActualHeight;
            // Switching back to Manual after measuring lets the user resize again, and later body
            // changes no longer grow or shrink the window on their own.
            SizeToContent = SizeToContent.Manual;
            if (measured > 0)
                Height = measured;
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>Das Wurzelelement des Fensterinhalts.</summary>
    public FrameworkElement RootElement => (FrameworkElement)Content;

    /// <summary>Workflows dürfen nur mit explizitem Ergebnis schließen. Der X-Button darf das
    /// Fenster nicht stillschweigend zerstören, während eine Operation noch auf das Ergebnis wartet.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // The cancel flag is set before the base call so that Closing handlers already see the
        // refusal.
        if (!AllowClose)
            e.Cancel = true;
        base.OnClosing(e);
    }

    public void SetHeader(string title, string subtitle, string? iconAssetRelativePath)
    {
        Title = title;
        HeaderTitle.Text = title;
        HeaderSubtitle.Text = subtitle;
        if (string.IsNullOrWhiteSpace(iconAssetRelativePath)) return;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", iconAssetRelativePath);
        if (!System.IO.File.Exists(path)) return;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the file fully during EndInit, so the icon file is not held open. Freeze
        // makes the bitmap read-only and usable across threads.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path);
        bmp.EndInit();
        bmp.Freeze();
        HeaderIcon.Source = bmp;
    }

    /// <summary>Schritt-Pille: zeigt die Stationen, markiert den aktuellen Schritt (aktiv/erledigt).</summary>
    public void SetSteps(IReadOnlyList<string> titles, int activeIndex)
    {
        StepPanel.Children.Clear();
        for (var i = 0; i < titles.Count; i++)
        {
            string background, foreground;
            // An activeIndex of -1 marks every step as open, and an index past the end marks every
            // step as done.
            if (i == activeIndex) { background = "#F28C16"; foreground = "#151515"; }         // LorvoLio-Orange, aktiv
            else if (i < activeIndex) { background = "#FFEBD3"; foreground = "#151515"; }    // hellorange, erledigt
            else { background = "#EEF0F3"; foreground = "#5F6672"; }                         // hellgrau, offen
            StepPanel.Children.Add(new Border
            {
                Background = new BrushConverter().ConvertFromInvariantString(background) as Brush,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 8, 0),
                Padding = ChipPadding,
                Child = new TextBlock
                {
                    Text = titles[i],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new BrushConverter().ConvertFromInvariantString(foreground) as Brush,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                }
            });
        }
        // The UniformGrid gets exactly one column per step. With no titles the count would be 0,
        // so it falls back to one column.
        StepPanel.Columns = Math.Max(1, titles.Count);
    }

    /// <summary>Setzt den Inhalt des Fensters. Mit <paramref name="scrollToTop"/> wird nach oben
    /// gescrollt und die Höhe an den Inhalt angepasst; mit <paramref name="keepScroll"/> bleibt die
    /// bisherige Scrollposition erhalten.</summary>
    public void SetBody(UIElement body, bool scrollToTop = false, bool keepScroll = false,
        bool autoScroll = false, bool fillHeight = false, bool scroll = false, bool preserveScroll = false)
    {
        // autoScroll, fillHeight and scroll are the names some flows pass scrollToTop under, and
        // preserveScroll keepScroll.
        scrollToTop |= autoScroll || fillHeight || scroll;
        keepScroll |= preserveScroll;
        // The offset is read before the content changes, because the new body may reset the scroll
        // range.
        var previousOffset = BodyScroll.VerticalOffset;
        BodyHost.Content = body;
        if (scrollToTop)
        {
            // The scroll moves to the top before the fit, so the measured height belongs to the
            // new body shown from its start.
            BodyScroll.ScrollToTop();
            FitToContent();
        }
        else if (keepScroll && previousOffset > 0)
        {
            // Erst nach dem Layout zurückscrollen, sonst ist der Bereich noch nicht gemessen.
            Dispatcher.BeginInvoke(
                new Action(() => BodyScroll.ScrollToVerticalOffset(previousOffset)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    public void SetActions(params OperationAction[] actions) => SetActions((IReadOnlyList<OperationAction>)actions);

    /// <summary>Ersetzt die Aktionsleiste: Buttons rechtsbündig (LorvoLio-Stil), Aktion per Closure.</summary>
    public void SetActions(IReadOnlyList<OperationAction> actions)
    {
        ActionPanel.Children.Clear();
        foreach (var action in actions)
        {
            var styleKey = action.Kind switch
            {
                OpButtonKind.Primary => "BeePrimaryButton",
                OpButtonKind.Secondary => "BeeSecondaryButton",
                OpButtonKind.Accent => "OpAccentOutlineButton",
                _ => "BeeSecondaryButton"
            };
            var button = new Button
            {
                Content = action.Text,
                Style = (Style)FindResource(styleKey),
                Margin = new Thickness(4, 3, 4, 3),
                MinWidth = 104,
                Padding = new Thickness(14, 2, 14, 2),
                IsEnabled = action.Enabled
            };
            // Actions without a Click still render as buttons, but clicking them does nothing.
            if (action.Click is { } click)
                button.Click += (_, _) => click();
            ActionPanel.Children.Add(button);
        }
    }
}
