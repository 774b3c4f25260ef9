/*
 * Builds a modal WPF window in code from one PhysicalDriveCardModel. Top to bottom it shows a
 * header card (health ring, name, status chips, conclusion and metric tiles), then either a
 * problem list or a single green "no problems" line, an optional indicator table and an optional
 * collapsible full-data table. The constructor calls the Build* methods in display order and reads
 * the model only during construction. Fixed strings and most model text pass through the injected
 * localize delegate via T. Drive names, attribute ids, attribute names and raw SMART values are
 * shown unchanged. The full-data block shares two fields with SetFullDataExpanded, which is the
 * only place the expansion state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using QuaveMex.App.Services.Smart;
using Path = System.Windows.Shapes.Path;

namespace QuaveMex.App.Views.Controls;

/// <summary>
/// Модальное окно подробностей одного накопителя: шапка с кольцом состояния, смысловая
/// диагностика, таблица показателей SMART и свёрнутый блок с полными данными SMART.
/// </summary>
internal sealed class DriveDetailsWindow : Window
{
    /// <summary>
    /// Source of every displayed value; it is read only while the constructor builds the visual
    /// tree.
    /// </summary>
    private readonly PhysicalDriveCardModel _model;
    /// <summary>
    /// Translates Russian source strings into the display language; every call goes through T.
    /// </summary>
    private readonly Func<string, string> _localize;
    /// <summary>
    /// Holds the full-data table and is switched between Visible and Collapsed by
    /// SetFullDataExpanded.
    /// </summary>
    private readonly Border _fullDataBody;
    /// <summary>
    /// Down-pointing arrow beside the full-data header; SetFullDataExpanded rotates it to show the
    /// state.
    /// </summary>
    private readonly Path _fullDataChevron;
    private readonly ScrollViewer _scroll;

    /// <summary>Раскрыт ли блок «Полные данные SMART» в последний раз.</summary>
    public bool IsFullDataExpanded { get; private set; }

    public DriveDetailsWindow(PhysicalDriveCardModel model, Func<string, string> localize)
    {
        _model = model;
        _localize = localize;

        // Only the suffix after the dash is localized; the prefix stays fixed.
        Title = $"LorvoLio Center - {T("Подробности накопителя")}";
        var work = SystemParameters.WorkArea;
        // Size is clamped between a floor and a ceiling, with 40 px subtracted from the work area.
        // A 1920-wide work area gives min(880, 1880) = 880. A 500-wide one gives max(560, 460) =
        // 560, so the floor wins even if the window then exceeds the screen. Height works the same
        // way: a 1040-high work area gives 800, a 500-high one gives 480.
        Width = Math.Min(880, Math.Max(560, work.Width - 40));
        Height = Math.Min(800, Math.Max(480, work.Height - 40));
        MinWidth = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = DriveCardPalette.FromHex("#F4F4F2");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        AutomationProperties.SetAutomationId(this, "DriveDetailsWindow");

        // Row 0 is star-sized for the scrolling content and row 1 is auto-sized for the Close
        // button, so the button stays visible however long the content gets.
        var root = new Grid { Margin = new Thickness(18) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The right margin leaves a gap between the content and the vertical scrollbar.
        var content = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        content.Children.Add(BuildHeader());
        content.Children.Add(BuildProblems());
        // The indicator section is left out entirely when the model has no indicators, rather than
        // shown empty.
        if (_model.Indicators.Count > 0)
        {
            content.Children.Add(Section("Основные показатели", BuildIndicatorTable()));
        }
        // Both shared elements are created even when no full-data block is built. That keeps the
        // readonly fields non-null, so SetFullDataExpanded still works; it only changes detached,
        // empty elements. BuildFullDataExpander configures these instances rather than replacing
        // them.
        _fullDataChevron = new Path();
        _fullDataBody = new Border();
        if (_model.Attributes.Count > 0)
        {
            content.Children.Add(BuildFullDataExpander());
        }

        // Vertical scrolling only; with horizontal scrolling disabled, the content gets the
        // viewport width, which makes wide text wrap.
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        };
        AutomationProperties.SetAutomationId(_scroll, "DriveDetailsScroll");
        root.Children.Add(_scroll);

        var close = new Button
        {
            Content = T("Закрыть"),
            MinWidth = 112,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The button style is looked up in application resources; with no current application or
        // no such resource, the default button look stays.
        if (System.Windows.Application.Current?.TryFindResource("BeePrimaryButton") is Style style)
        {
            close.Style = style;
        }
        // IsCancel lets the Escape key raise the same Click, so Escape and the button both end in
        // Close.
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        Grid.SetRow(close, 1);
        root.Children.Add(close);

        Content = root;
    }

    /// <summary>
    /// Shorthand used everywhere so that each visible fixed string is translated at the point it is
    /// placed.
    /// </summary>
    private string T(string text) => _localize(text);

    /// <summary>Раскрывает или сворачивает блок полных данных SMART с возвратом стрелки.</summary>
    public void SetFullDataExpanded(bool expanded)
    {
        // The state flag is updated first so that the toggle's next click, which reads
        // IsFullDataExpanded, inverts the new value.
        IsFullDataExpanded = expanded;
        _fullDataBody.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        // The rotation centre (6, 3.5) is the middle of the 12×7 chevron, so the 180° turn flips
        // the arrow in place instead of moving it.
        _fullDataChevron.RenderTransform = new RotateTransform(expanded ? 180 : 0, 6, 3.5);
    }

    // ---------------------------------------------------------------- шапка

    private UIElement BuildHeader()
    {
        // Diagnosis supplies the SMART chip and the conclusion text; the rest of the header comes
        // from the model itself.
        var diagnosis = _model.Diagnosis;
        var column = new StackPanel();

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The ring gets its own auto-width column with a right margin, and the text column takes
        // the remaining width.
        var ring = new HealthRingControl
        {
            RingSize = 110,
            Percent = _model.RingPercent,
            RingBrush = DriveCardPalette.FromHex(_model.RingColorHex),
            TrackBrush = DriveCardPalette.Track,
            ValueBrush = DriveCardPalette.Text,
            CaptionBrush = DriveCardPalette.Muted,
            Caption = T(_model.RingCaption),
            NoDataText = T("Нет данных"),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 20, 0)
        };
        // Screen readers get the caption plus the value, e.g. caption "Health" and 87 give "Health
        // 87 %". Without a percent they get "Health: " followed by the translated no-data text.
        AutomationProperties.SetName(ring,
            _model.RingPercent.HasValue ? $"{T(_model.RingCaption)} {_model.RingPercent} %" : $"{T(_model.RingCaption)}: {T("Нет данных")}");
        row.Children.Add(ring);

        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock
        {
            Text = _model.Name,
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            Foreground = DriveCardPalette.Text,
            TextWrapping = TextWrapping.Wrap
        });
        // Each subtitle part is translated separately and joined with a middle dot. An empty parts
        // list yields an empty string, and the line is skipped.
        var subtitle = string.Join(" · ", _model.SubtitleParts.Select(T));
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            text.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 13.5,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        var chips = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The status chip has no prefix, while the SMART and temperature chips show "prefix:
        // value".
        chips.Children.Add(Chip(T(_model.StatusText), _model.StatusLevel, null));
        chips.Children.Add(Chip(T(diagnosis.SmartStatusText), diagnosis.SmartLevel, T("SMART")));
        // The temperature metric is found by its untranslated label, so the lookup does not depend
        // on the display language. The chip appears only if such a metric exists, and the same
        // metric still gets its own tile below.
        var temperature = _model.Metrics.FirstOrDefault(m => m.Label == "Температура");
        if (temperature is not null)
        {
            chips.Children.Add(Chip(T(temperature.Value), temperature.Level, T("Температура")));
        }
        text.Children.Add(chips);

        text.Children.Add(new TextBlock
        {
            Text = T(diagnosis.ConclusionText),
            FontSize = 13.5,
            Foreground = DriveCardPalette.Text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        });
        // The note is shown only when it is non-blank and not identical to the conclusion. Both
        // are compared before translation, so the same sentence is never printed twice.
        if (!string.IsNullOrWhiteSpace(_model.InfoNote) && _model.InfoNote != diagnosis.ConclusionText)
        {
            text.Children.Add(new TextBlock
            {
                Text = T(_model.InfoNote),
                FontSize = 12.5,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        row.Children.Add(text);
        column.Children.Add(row);
        // Metric tiles sit under the ring-and-text row and use the full card width.
        column.Children.Add(BuildMetricTiles());

        var border = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = DriveCardPalette.CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 18, 20, 8),
            Margin = new Thickness(0, 0, 0, 14),
            Child = column
        };
        return border;
    }

    /// <summary>
    /// Builds a pill in the level's colours, with a glyph from PhysicalDriveCardView followed by
    /// the text.
    /// </summary>
    private UIElement Chip(string text, DriveLevel level, string? prefix)
    {
        var colors = DriveCardPalette.Of(level);
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(PhysicalDriveCardView.BuildGlyph(level, colors.Text, 13, null));
        content.Children.Add(new TextBlock
        {
            Text = prefix is null ? text : $"{prefix}: {text}",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = colors.Text,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        return new Border
        {
            Background = colors.Tint,
            BorderBrush = colors.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(9, 3, 11, 3),
            Margin = new Thickness(0, 0, 8, 6),
            Child = content
        };
    }

    /// <summary>Плитки ключевых метрик в шапке: читаемые без сокращений, подсказка вместо короткого кода.</summary>
    private UIElement BuildMetricTiles()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        foreach (var metric in _model.Metrics)
        {
            var colors = DriveCardPalette.Of(metric.Level);
            // NoData values are dimmed and Good values use ordinary text colour. Every other level
            // uses the level's own colour, so only non-good readings stand out.
            var valueBrush = metric.Level switch { DriveLevel.NoData => DriveCardPalette.Muted, DriveLevel.Good => DriveCardPalette.Text, _ => colors.Text };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = T(metric.Label),
                FontSize = 12,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = T(metric.Value),
                FontSize = metric.Value.Length > 12 ? 16 : 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = valueBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0)
            });
            if (!string.IsNullOrWhiteSpace(metric.Hint))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = string.Join(", ", metric.Hint.Split(", ").Select(T)),
                    FontSize = 12,
                    Foreground = DriveCardPalette.Muted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            // Tiles have a fixed width of 232, so the WrapPanel flows as many as fit per line and
            // wraps the rest.
            panel.Children.Add(new Border
            {
                Width = 232,
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(14, 10, 14, 10),
                Background = DriveCardPalette.DetailsBackground,
                BorderBrush = DriveCardPalette.Divider,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = stack
            });
        }
        return panel;
    }

    // ------------------------------------------------------------ проблемы

    private UIElement BuildProblems()
    {
        var diagnosis = _model.Diagnosis;
        // There are three outcomes: issues present give a titled section, no issues on a
        // non-scorable drive gives nothing visible, and no issues on a scorable drive gives the
        // green confirmation line.
        if (_model.Issues.Count == 0)
        {
            if (!diagnosis.Scorable)
            {
                // An empty, margin-less Border takes no space but keeps the method's return
                // non-null for the constructor.
                return new Border { Margin = new Thickness(0, 0, 0, 0) };
            }
            var colors = DriveCardPalette.Of(DriveLevel.Good);
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(PhysicalDriveCardView.BuildGlyph(DriveLevel.Good, colors.Text, 14, new Thickness(0, 0, 8, 0)));
            content.Children.Add(new TextBlock
            {
                Text = T("SMART: проблем не обнаружено."),
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = colors.Text,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            var okLine = new Border
            {
                Background = colors.Tint,
                BorderBrush = colors.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(0, 0, 0, 14),
                Child = content
            };
            AutomationProperties.SetAutomationId(okLine, "DriveDetailsNoProblems");
            return okLine;
        }

        var issues = new StackPanel();
        foreach (var issue in _model.Issues)
        {
            issues.Children.Add(BuildIssue(issue));
        }
        // The section title is passed untranslated because Section translates it itself.
        var wrapped = Section("Обнаруженные проблемы", issues);
        AutomationProperties.SetAutomationId(wrapped, "DriveDetailsProblems");
        return wrapped;
    }

    /// <summary>
    /// Each issue card shows a severity badge whose word comes from
    /// DriveDiagnosisBuilder.SeverityWordOf. The title sits in the second column so that long
    /// titles wrap beside the badge.
    /// </summary>
    private UIElement BuildIssue(DriveIssue issue)
    {
        var colors = DriveCardPalette.Of(issue.Level);
        var column = new StackPanel();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.Children.Add(new Border
        {
            Background = colors.Tint,
            BorderBrush = colors.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = T(DriveDiagnosisBuilder.SeverityWordOf(issue.Level)),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = colors.Text
            }
        });
        var title = new TextBlock
        {
            Text = T(issue.Title),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = DriveCardPalette.Text,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        column.Children.Add(header);

        // Explanation and action are optional; blank values add nothing, leaving only the header
        // row.
        if (!string.IsNullOrWhiteSpace(issue.Explanation))
        {
            column.Children.Add(new TextBlock
            {
                Text = T(issue.Explanation),
                FontSize = 12.5,
                Foreground = DriveCardPalette.Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }
        if (!string.IsNullOrWhiteSpace(issue.Action))
        {
            var action = new TextBlock
            {
                FontSize = 13,
                Foreground = DriveCardPalette.Text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // The bold "what to do" prefix and the action text are two runs in one TextBlock, so
            // they wrap as a single paragraph.
            action.Inlines.Add(new System.Windows.Documents.Run($"{T("Что делать:")} ")
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = DriveCardPalette.BrandOrangeDark
            });
            action.Inlines.Add(new System.Windows.Documents.Run(T(issue.Action)));
            column.Children.Add(action);
        }

        return new Border
        {
            Padding = new Thickness(14, 11, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Background = DriveCardPalette.DetailsBackground,
            BorderBrush = colors.Border,
            BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(12),
            Child = column
        };
    }

    // -------------------------------------------------------------- блоки

    private Border Section(string title, UIElement body)
    {
        var column = new StackPanel();
        column.Children.Add(new TextBlock
        {
            Text = T(title),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = DriveCardPalette.Text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        column.Children.Add(body);
        return new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = DriveCardPalette.CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 16, 20, 8),
            Margin = new Thickness(0, 0, 0, 14),
            Child = column
        };
    }

    /// <summary>Таблица основных показателей: две колонки без полос заголовков.</summary>
    private UIElement BuildIndicatorTable()
    {
        var grid = new Grid();
        // The label column is 1.4 times the width of the value column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Rows start at 0 because this table has no header row, so white bands fall on rows 0, 2,
        // 4 and so on.
        for (var i = 0; i < _model.Indicators.Count; i++)
        {
            var item = _model.Indicators[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddRowBackground(grid, i, 2);
            AddCell(grid, i, 0, T(item.Label), DriveCardPalette.Muted, FontWeights.Normal);
            // Any item flagged as a problem uses the Warning colour and semibold, whatever its
            // actual severity.
            AddCell(grid, i, 1, T(item.Value),
                item.IsProblem ? DriveCardPalette.Of(DriveLevel.Warning).Text : DriveCardPalette.Text,
                item.IsProblem ? FontWeights.SemiBold : FontWeights.Normal);
        }

        var frame = TableFrame(grid);
        frame.Margin = new Thickness(0, 0, 0, 8);
        AutomationProperties.SetAutomationId(frame, "DriveDetailsIndicators");
        return frame;
    }

    /// <summary>
    /// Свёрнутый блок полных данных: для ATA — полная таблица SMART со всеми атрибутами,
    /// их значениями, ПОРОГОМ и raw-данными; для NVMe — читаемый технический список.
    /// Стрелка поворачивается на 180° при раскрытии.
    /// </summary>
    private UIElement BuildFullDataExpander()
    {
        _fullDataChevron.Data = System.Windows.Media.Geometry.Parse("M1,1 L6,6 L11,1");
        _fullDataChevron.Stroke = DriveCardPalette.BrandOrangeDark;
        _fullDataChevron.StrokeThickness = 1.8;
        _fullDataChevron.StrokeStartLineCap = PenLineCap.Round;
        _fullDataChevron.StrokeEndLineCap = PenLineCap.Round;
        _fullDataChevron.StrokeLineJoin = PenLineJoin.Round;
        _fullDataChevron.Width = 12;
        _fullDataChevron.Height = 7;
        _fullDataChevron.Margin = new Thickness(10, 2, 0, 0);
        _fullDataChevron.VerticalAlignment = System.Windows.VerticalAlignment.Center;

        // The list counts as NVMe when no attribute has an Id; a single Id switches the whole
        // block to the ATA table. All() is true on an empty list, but this method runs only when
        // Attributes is non-empty.
        var isNvmeList = _model.Attributes.All(a => string.IsNullOrEmpty(a.Id));
        var header = new TextBlock
        {
            Text = T(isNvmeList ? "Полные данные NVMe" : "Полные данные SMART"),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = DriveCardPalette.Text,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        var headerRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        headerRow.Children.Add(header);
        headerRow.Children.Add(_fullDataChevron);

        var toggle = new Button
        {
            Content = headerRow,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The flat template replaces the default button chrome, so the header reads as plain text
        // with an arrow.
        toggle.Template = BuildFlatButtonTemplate();
        AutomationProperties.SetAutomationId(toggle, "DriveDetailsFullDataToggle");
        AutomationProperties.SetName(toggle, T(isNvmeList ? "Полные данные NVMe" : "Полные данные SMART"));
        // Each click inverts the current state through SetFullDataExpanded, which keeps the flag,
        // visibility and arrow in step.
        toggle.Click += (_, _) => SetFullDataExpanded(!IsFullDataExpanded);

        _fullDataBody.Margin = new Thickness(0, 10, 0, 4);
        // The table is built once, here, and starts collapsed; toggling only changes its
        // visibility.
        _fullDataBody.Child = isNvmeList ? BuildNvmeTable() : BuildAtaTable();
        _fullDataBody.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(_fullDataBody, "DriveDetailsFullData");

        var column = new StackPanel();
        column.Children.Add(toggle);
        column.Children.Add(_fullDataBody);

        return new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = DriveCardPalette.CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 12, 20, 12),
            Margin = new Thickness(0, 0, 0, 14),
            Child = column
        };
    }

    /// <summary>Кнопка без рамок и светло-серых подложек: только текст и стрелка.</summary>
    private static System.Windows.Controls.ControlTemplate BuildFlatButtonTemplate()
    {
        // The template keeps a transparent Border, with its Padding bound to the button's Padding,
        // and a ContentPresenter; there are no hover or pressed visuals. A transparent brush,
        // unlike none, still takes hits, so the padding area is clickable too.
        var root = new System.Windows.FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        root.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        var presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        root.AppendChild(presenter);
        var template = new System.Windows.Controls.ControlTemplate(typeof(Button)) { VisualTree = root };
        return template;
    }

    /// <summary>Список NVMe: показатель и значение.</summary>
    private UIElement BuildNvmeTable()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.8, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 is the column header. Data rows start at 1, so the white bands land on grid rows
        // 2, 4 and so on, and the header never gets a band.
        AddCell(grid, 0, 0, T("Показатель"), DriveCardPalette.Muted, FontWeights.SemiBold);
        AddCell(grid, 0, 1, T("Значение"), DriveCardPalette.Muted, FontWeights.SemiBold);

        for (var i = 0; i < _model.Attributes.Count; i++)
        {
            var attribute = _model.Attributes[i];
            var row = i + 1;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddRowBackground(grid, row, 2);

            // Имя: для известных атрибутов — человекопонятное + техническое имя и пояснение;
            // для неизвестных — техническое имя как есть (текст из драйвера не пересматривается).
            var column = new StackPanel();
            // Attributes with a friendly name show it translated, with the technical name below in
            // smaller muted text. Attributes without one show only the technical name,
            // untranslated.
            if (!string.IsNullOrEmpty(attribute.FriendlyName))
            {
                column.Children.Add(new TextBlock
                {
                    Text = T(attribute.FriendlyName),
                    FontSize = 12.5,
                    Foreground = DriveCardPalette.Text,
                    TextWrapping = TextWrapping.Wrap
                });
                column.Children.Add(new TextBlock
                {
                    Text = attribute.Name,
                    FontSize = 11.5,
                    Foreground = DriveCardPalette.Muted,
                    TextWrapping = TextWrapping.Wrap
                });
                // The note is added only when it differs from the friendly name, so the same words
                // do not appear twice.
                if (!string.IsNullOrEmpty(attribute.Note) && attribute.Note != attribute.FriendlyName)
                {
                    column.Children.Add(new TextBlock
                    {
                        Text = T(attribute.Note),
                        FontSize = 11.5,
                        Foreground = DriveCardPalette.Muted,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }
            }
            else
            {
                column.Children.Add(new TextBlock
                {
                    Text = attribute.Name,
                    FontSize = 12.5,
                    Foreground = DriveCardPalette.Text,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            column.Margin = new Thickness(8, 4, 8, 4);
            Grid.SetRow(column, row);
            grid.Children.Add(column);

            // Значение: для NVMe числа с разделителями разрядов; температуру и проценты не трогаем.
            AddCell(grid, row, 1, FormatNvmeValue(attribute), DriveCardPalette.Text, FontWeights.Normal);
        }
        return TableFrame(grid);
    }

    /// <summary>Числа NVMe получают разделители разрядов; температуры и проценты не меняются.</summary>
    private static string FormatNvmeValue(DriveAttributeRow attribute)
    {
        // Grouping applies only to attributes that have a friendly name and a value that parses as
        // a whole long under the invariant culture. For example, "1234567" becomes "1,234,567"
        // under en-US. Values with units or percent signs, and numbers too large for a long, fail
        // to parse and are returned as given.
        return !string.IsNullOrEmpty(attribute.FriendlyName)
            && long.TryParse(attribute.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) // locale-aware: именно отображение пользователю
            : attribute.Value;
    }

    private UIElement BuildAtaTable()
    {
        // The threshold column and its header exist only if at least one attribute has a
        // threshold, giving six columns with it and five without.
        var hasThresholds = _model.Attributes.Any(a => !string.IsNullOrEmpty(a.Threshold));
        var grid = new Grid();
        // The header order must match the column definitions below and the per-row cell order,
        // because all three are indexed by the same column number.
        var headers = new List<string> { "ID", "Атрибут", "Значение", "Худшее" };
        // Short numeric columns get fixed widths. The name and raw-value columns share the
        // remaining width in a 2.2 : 1.3 ratio.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        if (hasThresholds)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            headers.Add("Порог");
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        headers.Add("Сырое значение");

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < headers.Count; c++)
        {
            AddCell(grid, 0, c, T(headers[c]), DriveCardPalette.Muted, FontWeights.SemiBold);
        }

        for (var i = 0; i < _model.Attributes.Count; i++)
        {
            var attribute = _model.Attributes[i];
            var row = i + 1;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The band spans headers.Count columns, which is 5 or 6 depending on whether the
            // threshold column exists.
            AddRowBackground(grid, row, headers.Count);

            // ATA cells are shown exactly as given, without translation. The threshold cell is
            // added under the same condition as its header, so cell indexes stay aligned with
            // columns.
            var cells = new List<(string Text, Brush Foreground)>
            {
                (attribute.Id, DriveCardPalette.Muted),
                (attribute.Name, DriveCardPalette.Text),
                (attribute.Value, DriveCardPalette.Text),
                (attribute.Worst, DriveCardPalette.Text)
            };
            if (hasThresholds)
            {
                cells.Add((attribute.Threshold, DriveCardPalette.Text));
            }
            cells.Add((attribute.Raw, DriveCardPalette.Text));

            for (var c = 0; c < cells.Count; c++)
            {
                AddCell(grid, row, c, cells[c].Text, cells[c].Foreground, FontWeights.Normal);
            }
        }
        return TableFrame(grid);
    }

    /// <summary>
    /// Common rounded frame for every table, on the details background colour so the white bands
    /// stand out against it.
    /// </summary>
    private static Border TableFrame(UIElement table)
    {
        return new Border
        {
            BorderBrush = DriveCardPalette.Divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 4, 6, 4),
            Background = DriveCardPalette.DetailsBackground,
            Child = table
        };
    }

    /// <summary>
    /// Only even rows get a white, rounded band spanning every column; odd rows return at once and
    /// show the frame colour. Callers add the band before the row's cells, and later Grid children
    /// draw on top, so the text stays above the band.
    /// </summary>
    private static void AddRowBackground(Grid grid, int row, int columns)
    {
        // Полоса одного цвета на весь ряд; нечётные строки немного темнее фона,
        // чтобы глаз не терялся в плотной таблице.
        if (row % 2 != 0)
        {
            return;
        }
        var background = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(6)
        };
        Grid.SetRow(background, row);
        Grid.SetColumnSpan(background, columns);
        grid.Children.Add(background);
    }

    /// <summary>
    /// Places one wrapping text cell. Translation is the caller's job; some tables pass raw
    /// attribute text unchanged on purpose.
    /// </summary>
    private static void AddCell(Grid grid, int row, int column, string text, Brush foreground, FontWeight weight)
    {
        var cell = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            FontWeight = weight,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 4, 8, 4)
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }
}
