/*
 * Builds the WPF card for one physical drive from a PhysicalDriveCardModel. The card has a health
 * ring with the name, subtitle and status chip, up to two reasons and one recommendation, a row of
 * key metrics, and a details toggle. Nearly every visible string goes through the injected
 * localize function; the drive name does not. The details mode is fixed when the card is built. In
 * Inline mode a collapsed details grid is added, and the toggle shows or hides it through
 * SetDetailsExpanded, which raises DetailsToggled. In Window mode no panel exists, and the toggle
 * opens or reactivates a DriveDetailsWindow.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using QuaveMex.App.Services.Smart;
using Path = System.Windows.Shapes.Path;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace QuaveMex.App.Views.Controls;

internal sealed class PhysicalDriveCardView : Border
{
    /// <summary>
    /// Limits how many reasons appear on the card itself. For example, with 5 reasons the first 2
    /// are shown and a muted note reports the remaining 3.
    /// </summary>
    private const int MaxCardReasons = 2;

    /// <summary>
    /// A static hook shared by every card. When set, OpenDetailsWindow passes the new window to it
    /// instead of calling Show.
    /// </summary>
    internal static Action<DriveDetailsWindow>? DetailsWindowShower { get; set; }

    public PhysicalDriveCardModel Model { get; }

    /// <summary>
    /// Appended to the automation ids "DriveCard_", "DriveCardDetailsToggle_" and
    /// "DriveCardDetails_", so each card's elements can be located separately.
    /// </summary>
    public string CardKey { get; }

    /// <summary>
    /// In Window mode the toggle never changes this. It changes only if a caller invokes
    /// SetDetailsExpanded directly, and even then nothing on the card changes visually.
    /// </summary>
    public bool IsDetailsExpanded { get; private set; }

    /// <summary>
    /// Raised with the card and its new state only from SetDetailsExpanded when raiseEvent is true
    /// and an inline panel exists. The call in the constructor never raises it.
    /// </summary>
    public event Action<PhysicalDriveCardView, bool>? DetailsToggled;

    private readonly Func<string, string> _localize;
    /// <summary>
    /// Stays null in Window mode. SetDetailsExpanded uses that null to tell the two modes apart.
    /// </summary>
    private readonly Border? _detailsPanel;
    /// <summary>
    /// Assigned through BuildToggle's out parameters in the constructor, before SetDetailsExpanded
    /// first reads it.
    /// </summary>
    private readonly Path _chevron;
    private readonly TextBlock _toggleText;
    private readonly DriveDetailsMode _mode;
    /// <summary>
    /// Holds the last window opened, so a repeated click reactivates it while it is still loaded.
    /// After it is closed and unloaded, a new window replaces it.
    /// </summary>
    private DriveDetailsWindow? _detailsWindow;

    /// <summary>Режим раскрытия подробностей по умолчанию.</summary>
    public static DriveDetailsMode DefaultDetailsMode { get; set; } = DriveDetailsMode.Window;

    public PhysicalDriveCardView(
        PhysicalDriveCardModel model,
        Func<string, string> localize,
        string cardKey,
        bool detailsExpanded = false,
        DriveDetailsMode? mode = null)
    {
        // DefaultDetailsMode is read only here, so changing it later does not affect cards that
        // already exist.
        _mode = mode ?? DefaultDetailsMode;
        Model = model;
        CardKey = cardKey;
        _localize = localize;

        var colors = DriveCardPalette.Of(model.AttentionLevel);
        // Relies on the DriveLevel ordering: Warning and above get a 2px border in the level
        // colour instead of the neutral 1px one. Padding drops from 16 to 15 in that case, so
        // content starts 17px in either way (2+15 = 1+16).
        var isProblem = model.AttentionLevel >= DriveLevel.Warning;

        Background = Brushes.White;
        BorderBrush = isProblem ? colors.Border : DriveCardPalette.CardBorder;
        BorderThickness = new Thickness(isProblem ? 2 : 1);
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(isProblem ? 15 : 16);
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        Focusable = false;

        // The spoken name joins the drive name, status, ring value, and the first metric's value
        // labelled as temperature. When there are no metrics, the localized "no data" text is
        // used. For example: "Name, Status, Caption 97 %, Temperature: value".
        AutomationProperties.SetName(this, string.Join(", ",
            model.Name,
            T(model.StatusText),
            model.RingPercent is { } ringPercent
                ? $"{T(model.RingCaption)} {ringPercent} %"
                : T(model.RingCaption) + ": " + T("Нет данных"),
            T("Температура") + ": " + T(model.Metrics.Count > 0 ? model.Metrics[0].Value : "Нет данных")));
        AutomationProperties.SetAutomationId(this, "DriveCard_" + cardKey);

        var grid = new Grid();
        // Six rows: header, messages, a star-sized empty spacer, metrics, toggle, and inline
        // details. The spacer takes any extra height when the card is stretched, which pushes the
        // metrics and toggle to the bottom.
        for (var i = 0; i < 6; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
        }

        AddRow(grid, BuildHeader(), 0);

        var messages = new StackPanel();
        // BuildReasons calls Max over the reasons, so it must only be called when at least one
        // reason exists. The messages panel is still placed in row 1 even when it is empty.
        if (model.Reasons.Count > 0) messages.Children.Add(BuildReasons());
        if (model.Recommendations.Count > 0) messages.Children.Add(BuildRecommendations());
        AddRow(grid, messages, 1);

        AddRow(grid, BuildMetrics(), 3);

        // The toggle is built before the details panel and before the SetDetailsExpanded call
        // below, because both need _chevron and _toggleText to be assigned.
        var toggle = BuildToggle(out _chevron, out _toggleText);
        AddRow(grid, toggle, 4);

        if (_mode == DriveDetailsMode.Inline)
        {
            _detailsPanel = BuildDetails();
            _detailsPanel.Visibility = Visibility.Collapsed;
            AddRow(grid, _detailsPanel, 5);
        }

        Child = grid;
        // The requested initial expansion is honoured only in Inline mode. raiseEvent is false so
        // that building a card never notifies listeners. The call also sets the initial chevron
        // angle and toggle text.
        SetDetailsExpanded(_mode == DriveDetailsMode.Inline && detailsExpanded, raiseEvent: false);
    }

    public void SetDetailsExpanded(bool expanded, bool raiseEvent = true)
    {
        // The state is recorded before the early return, so the property follows the argument even
        // when there is no panel to show.
        IsDetailsExpanded = expanded;

        if (_detailsPanel is null)
        {
            // В режиме окна блок подробностей в карточке не создаётся.
            return;
        }

        _detailsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        // Rotates 180 degrees around (6, 3.5), the centre of the 12×7 inline chevron. This turns
        // the downward arrow into an upward one while the details are open.
        _chevron.RenderTransform = new RotateTransform(expanded ? 180 : 0, 6, 3.5);
        _toggleText.Text = _localize(expanded ? "Скрыть" : "Подробнее");

        if (raiseEvent)
        {
            DetailsToggled?.Invoke(this, expanded);
        }
    }

    private string T(string text)
    {
        return _localize(text);
    }

    private static void AddRow(Grid grid, UIElement element, int row)
    {
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }

    public void OpenDetailsWindow()
    {
        // A window that is still loaded is brought forward instead of opening a duplicate for the
        // same card.
        if (_detailsWindow is { IsLoaded: true })
        {
            _detailsWindow.Activate();
            return;
        }

        var window = new DriveDetailsWindow(Model, _localize);
        _detailsWindow = window;

        // GetWindow returns null if the card is not hosted in a window. In that case, or if the
        // host is not loaded yet, the details window opens without an owner.
        var owner = Window.GetWindow(this);
        if (owner is { IsLoaded: true })
        {
            window.Owner = owner;
        }

        if (DetailsWindowShower is not null)
        {
            DetailsWindowShower(window);
        }
        else
        {
            window.Show();
        }
    }

    // -- Шапка: кольцо и имя диска --

    private UIElement BuildHeader()
    {
        // An auto-width column holds the ring; the star column gives the title text the remaining
        // width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var ring = new HealthRingControl
        {
            RingSize = 96,
            Percent = Model.RingPercent,
            RingBrush = DriveCardPalette.FromHex(Model.RingColorHex),
            TrackBrush = DriveCardPalette.Track,
            ValueBrush = DriveCardPalette.Text,
            CaptionBrush = DriveCardPalette.Muted,
            Caption = T(Model.RingCaption),
            NoDataText = T("Нет данных"),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 16, 0)
        };
        // The ring gets its own spoken name built like the card's ring part: the caption with the
        // percentage, or the caption with the localized "no data" text when RingPercent is null.
        AutomationProperties.SetName(ring, Model.RingPercent.HasValue
            ? $"{T(Model.RingCaption)} {Model.RingPercent} %"
            : T(Model.RingCaption) + ": " + T("Нет данных"));
        grid.Children.Add(ring);

        var titleColumn = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetColumn(titleColumn, 1);

        // Wrapping is allowed, but MaxHeight 44 limits the 16px name to about two lines. The
        // tooltip carries the full name when it is trimmed.
        var nameText = new TextBlock
        {
            Text = Model.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = DriveCardPalette.Text,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 44,
            ToolTip = Model.Name
        };
        titleColumn.Children.Add(nameText);

        // Each subtitle part is localized on its own and the parts are joined with " · ". An empty
        // parts list gives an empty string, and the subtitle line is then skipped.
        var subtitle = string.Join(" · ", Model.SubtitleParts.Select(T));
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            titleColumn.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12.5,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
        }

        titleColumn.Children.Add(BuildStatusChip());

        if (!string.IsNullOrWhiteSpace(Model.InfoNote))
        {
            titleColumn.Children.Add(new TextBlock
            {
                Text = T(Model.InfoNote),
                FontSize = 12,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
        }

        grid.Children.Add(titleColumn);
        return grid;
    }

    private UIElement BuildStatusChip()
    {
        // The chip is coloured by StatusLevel, which is separate from the AttentionLevel that
        // drives the card border.
        var colors = DriveCardPalette.Of(Model.StatusLevel);

        var content = new StackPanel { Orientation = WpfOrientation.Horizontal };
        content.Children.Add(BuildGlyph(Model.StatusLevel, colors.Text, 13));
        content.Children.Add(new TextBlock
        {
            Text = T(Model.StatusText),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = colors.Text,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });

        var chip = new Border
        {
            Background = colors.Tint,
            BorderBrush = colors.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(9, 3, 11, 3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            Child = content
        };
        AutomationProperties.SetName(chip, T(Model.StatusText));
        return chip;
    }

    // -- Причины и рекомендации --

    private UIElement BuildReasons()
    {
        // The block's tint and title colour follow the most severe reason, while each bullet dot
        // below uses the colour of its own reason's level.
        var worst = Model.Reasons.Max(r => r.Level);
        var colors = DriveCardPalette.Of(worst);

        var stack = new StackPanel();
        stack.Children.Add(BlockTitle(T("Причины"), colors.Text));
        foreach (var reason in Model.Reasons.Take(MaxCardReasons))
        {
            stack.Children.Add(BulletRow(T(reason.Text), DriveCardPalette.Of(reason.Level).Ring, DriveCardPalette.Text));
        }

        if (Model.Reasons.Count > MaxCardReasons)
        {
            // The count is placed into the sentence before localization, so the localize function
            // receives the whole sentence with the number. For example, 5 reasons give 3 here.
            var more = $"Ещё замечаний: {Model.Reasons.Count - MaxCardReasons}. Подробности — по кнопке ниже.";
            stack.Children.Add(new TextBlock
            {
                Text = T(more),
                FontSize = 12,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(16, 0, 0, 3)
            });
        }

        return new Border
        {
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(12, 10, 12, 8),
            Background = colors.Tint,
            BorderBrush = colors.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = stack
        };
    }

    private UIElement BuildRecommendations()
    {
        var stack = new StackPanel();
        stack.Children.Add(BlockTitle(T("Рекомендации"), DriveCardPalette.BrandOrangeDark));
        // Only the first recommendation is shown on the card, and no note is added for any others.
        foreach (var line in Model.Recommendations.Take(1))
        {
            stack.Children.Add(BulletRow(T(line), DriveCardPalette.BrandOrange, DriveCardPalette.Text));
        }

        // Оранжевая планка слева и текст в одной сетке: высота блока задаёт текст, поэтому планка
        // всегда перекрывает его целиком — любой отступ не обрезает «Рекомендации» снизу.
        var bar = new Border
        {
            Width = 4,
            Background = DriveCardPalette.BrandOrange,
            CornerRadius = new CornerRadius(2, 0, 0, 2)
        };

        // The bar sits in the auto column and the text stack in the star column. The margin goes
        // on the stack rather than as Border padding, so the bar reaches the top, bottom and left
        // edges.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(bar);
        stack.Margin = new Thickness(12, 9, 12, 6);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        return new Border
        {
            Margin = new Thickness(0, 10, 0, 0),
            Background = DriveCardPalette.BrandSoftOrange,
            BorderBrush = DriveCardPalette.BrandOrangeBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = grid
        };
    }

    /// <summary>
    /// An internal static helper for a semibold section heading with a 5px gap below it.
    /// </summary>
    internal static TextBlock BlockTitle(string text, System.Windows.Media.Brush foreground)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = foreground,
            Margin = new Thickness(0, 0, 0, 5),
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// An internal static helper for a bullet row. The dot is top-aligned with a 6px top margin, so
    /// it sits beside the first line of text even when the text wraps.
    /// </summary>
    internal static UIElement BulletRow(string text, System.Windows.Media.Brush bullet, System.Windows.Media.Brush foreground)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = bullet,
            Margin = new Thickness(0, 6, 9, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        grid.Children.Add(dot);

        var textBlock = new TextBlock
        {
            Text = text,
            FontSize = 13,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(textBlock, 1);
        grid.Children.Add(textBlock);
        return grid;
    }

    // -- Ключевые показатели --

    private UIElement BuildMetrics()
    {
        // Creates one equal star column per metric. With no metrics the grid stays empty, but the
        // divider border is still drawn.
        var grid = new Grid();
        for (var i = 0; i < Model.Metrics.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var i = 0; i < Model.Metrics.Count; i++)
        {
            var metric = Model.Metrics[i];
            var colors = DriveCardPalette.Of(metric.Level);
            // NoData values are muted and Good values use normal text. Every other level uses that
            // level's text colour.
            var valueBrush = metric.Level
                switch
                {
                    DriveLevel.NoData => DriveCardPalette.Muted,
                    DriveLevel.Good => DriveCardPalette.Text,
                    _ => colors.Text
                };

            // Only the first column has no left margin, so the metrics line up with the card's
            // edge while later columns stay 12px apart.
            var column = new StackPanel { Margin = new Thickness(i == 0 ? 0 : 12, 0, 4, 0) };

            column.Children.Add(new TextBlock
            {
                Text = T(metric.Label),
                FontSize = 11.5,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap
            });

            // Значок состояния и значение держим в одной ячейке без растяжки по высоте: так маркер сидит
            // у первой строки значения, а не у центра всей ячейки — там, где значение с подписью «(мин. норма)» двухстрочное.
            var valueRow = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            valueRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            valueRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Only these four levels get a glyph. Good and NoData values have none, but they still
            // sit in column 1, whose auto column is then zero-width.
            if (metric.Level is DriveLevel.Notice or DriveLevel.Warning or DriveLevel.Serious or DriveLevel.Critical)
            {
                valueRow.Children.Add(BuildGlyph(metric.Level, colors.Text, 13, new Thickness(0, 4, 6, 0)));
            }

            var valueText = new TextBlock
            {
                Text = T(metric.Value),
                FontSize = metric.Level == DriveLevel.NoData || metric.Value.Length > 9 ? 15 : 19,
                FontWeight = FontWeights.SemiBold,
                Foreground = valueBrush,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(valueText, 1);
            valueRow.Children.Add(valueText);

            column.Children.Add(valueRow);

            if (!string.IsNullOrWhiteSpace(metric.Hint))
            {
                // The hint is split on ", " and each part is localized separately, then joined
                // again. For example, "a, b" becomes T("a") + ", " + T("b").
                var hintLines = metric.Hint.Split(", ")
                    .Select(T);
                column.Children.Add(new TextBlock
                {
                    Text = string.Join(", ", hintLines),
                    FontSize = 11.5,
                    Foreground = DriveCardPalette.Muted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }

            // Gives each metric column a single spoken name of the form label: value.
            AutomationProperties.SetName(column, T(metric.Label) + ": " + T(metric.Value));

            Grid.SetColumn(column, i);
            grid.Children.Add(column);
        }

        // Only a top border is drawn, which forms the divider line between the messages and the
        // metrics.
        return new Border
        {
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            BorderBrush = DriveCardPalette.Divider,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = grid
        };
    }

    // -- Кнопка «Подробнее» --

    private UIElement BuildToggle(out Path chevron, out TextBlock text)
    {
        // Window mode draws a right-pointing 7×12 chevron. Inline mode draws a downward 12×7 one,
        // which SetDetailsExpanded rotates when the details open.
        chevron = new Path
        {
            Data = Geometry.Parse(_mode == DriveDetailsMode.Window ? "M1,1 L6,6 L1,11" : "M1,1 L6,6 L11,1"),
            Stroke = DriveCardPalette.BrandOrangeDark,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = _mode == DriveDetailsMode.Window ? 7 : 12,
            Height = _mode == DriveDetailsMode.Window ? 12 : 7,
            Margin = new Thickness(7, _mode == DriveDetailsMode.Window ? 1 : 2, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        text = new TextBlock
        {
            Text = _localize("Подробнее"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = DriveCardPalette.BrandOrangeDark,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var content = new StackPanel { Orientation = WpfOrientation.Horizontal };
        content.Children.Add(text);
        content.Children.Add(chevron);

        // The button is parsed from XAML to replace the default chrome with a transparent rounded
        // border. That border is tinted on hover and on keyboard focus. The -6 left margin offsets
        // the 6px padding, so the label lines up with the card content.
        var button = (Button)System.Windows.Markup.XamlReader.Parse(
            "<Button xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'"
            + " Cursor='Hand' Background='Transparent' BorderThickness='0' Padding='6,5'"
            + " HorizontalAlignment='Left' Focusable='True' Margin='-6,6,0,0'>"
            + "<Button.Template>"
            + "<ControlTemplate TargetType='Button'>"
            + "<Border x:Name='Chrome' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'"
            + " Background='Transparent' CornerRadius='8' Padding='{TemplateBinding Padding}'>"
            + "<ContentPresenter/>"
            + "</Border>"
            + "<ControlTemplate.Triggers>"
            + "<Trigger Property='IsMouseOver' Value='True'>"
            + "<Setter TargetName='Chrome' Property='Background' Value='#FFF7EC'/>"
            + "</Trigger>"
            + "<Trigger Property='IsKeyboardFocused' Value='True'>"
            + "<Setter TargetName='Chrome' Property='Background' Value='#FFF1DC'/>"
            + "</Trigger>"
            + "</ControlTemplate.Triggers>"
            + "</ControlTemplate>"
            + "</Button.Template>"
            + "</Button>");
        button.Content = content;
        AutomationProperties.SetAutomationId(button, "DriveCardDetailsToggle_" + CardKey);
        // The spoken name stays the localized "Подробнее" even after the visible text switches to
        // "Скрыть".
        AutomationProperties.SetName(button, _localize("Подробнее"));
        // Window mode opens or reactivates the details window. Inline mode flips the current state
        // and raises DetailsToggled.
        button.Click += (_, _) =>
        {
            if (_mode == DriveDetailsMode.Window)
            {
                OpenDetailsWindow();
            }
            else
            {
                SetDetailsExpanded(!IsDetailsExpanded);
            }
        };
        return button;
    }

    // -- Раскрытые подробности --

    private Border BuildDetails()
    {
        var grid = new Grid();
        // The label column is 1.45 times as wide as the value column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Adds one auto-height row per detail entry. The label goes in column 0 and the value in
        // column 1 of the same row.
        for (var i = 0; i < Model.DetailRows.Count; i++)
        {
            var row = Model.DetailRows[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock
            {
                Text = T(row.Label),
                FontSize = 12.5,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 10, 3)
            };
            Grid.SetRow(label, i);
            grid.Children.Add(label);

            var value = new TextBlock
            {
                Text = T(row.Value),
                FontSize = 12.5,
                FontWeight = row.IsProblem ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = row.IsProblem ? DriveCardPalette.Of(DriveLevel.Warning).Text : DriveCardPalette.Text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3)
            };
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        var details = new Border
        {
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            Background = DriveCardPalette.DetailsBackground,
            BorderBrush = DriveCardPalette.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = grid
        };
        AutomationProperties.SetAutomationId(details, "DriveCardDetails_" + CardKey);
        return details;
    }

    /// <summary>
    /// Glyphs are drawn in a 14×14 box with Stretch.None, so the path coordinates map directly to
    /// pixels. Other sizes are scaled through a LayoutTransform so layout reserves the scaled size.
    /// For example, size 13 scales by 13/14 ≈ 0.93, while a size within 0.1 of 14 uses the
    /// identity.
    /// </summary>
    internal static UIElement BuildGlyph(DriveLevel level, System.Windows.Media.Brush brush, double size, Thickness? margin = null)
    {
        // The near-zero segments such as "M7,3.1 L7,3.2" draw as dots because of the round caps.
        // Notice puts the dot above the stroke and Warning puts it below. Serious and Critical
        // share the cross, and any other level draws a dash.
        var data = level switch
        {
            DriveLevel.Good => "M2,7.4 L5.6,11 L12,3.4",
            DriveLevel.Notice => "M7,6.2 L7,11.4 M7,3.1 L7,3.2",
            DriveLevel.Warning => "M7,2.6 L7,8.6 M7,11.3 L7,11.4",
            DriveLevel.Serious or DriveLevel.Critical => "M3.2,3.2 L10.8,10.8 M10.8,3.2 L3.2,10.8",
            _ => "M3.4,7 L10.6,7"
        };
        // IsHitTestVisible is false, so clicks and hovers pass through the glyph to the element
        // underneath.
        var path = new Path
        {
            Data = Geometry.Parse(data),
            Stroke = brush,
            StrokeThickness = 1.9,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 14,
            Height = 14,
            Stretch = Stretch.None,
            LayoutTransform = Math.Abs(size - 14) < 0.1 ? Transform.Identity : new ScaleTransform(size / 14, size / 14),
            Margin = margin ?? new Thickness(0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        return path;
    }
}
