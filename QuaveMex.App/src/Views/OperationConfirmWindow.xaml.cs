using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace QuaveMex.App.Views;

/// <summary>
/// Asks before an operation, laid out from an OperationConfirmConfig: header, intro, sections,
/// warning and the buttons. The decline button shows only when the config names it.
/// </summary>
public partial class OperationConfirmWindow : Window
{
    public OperationConfirmWindow()
    {
        InitializeComponent();
        // The work area caps the height that SizeToContent grows, so the buttons stay on screen.
        SourceInitialized += (_, _) => MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 40);
        ConfirmButton.Click += (_, _) => Choose(OperationConfirmChoice.Confirm);
        DeclineButton.Click += (_, _) => Choose(OperationConfirmChoice.Decline);
    }

    /// <summary>
    /// The user's answer. The cancel button (IsCancel, so also Escape) closes the dialog by
    /// itself, and like any other close it keeps Cancel.
    /// </summary>
    public OperationConfirmChoice Choice { get; private set; }

    /// <summary>
    /// true when confirmed, false when declined, null when cancelled or closed.
    /// </summary>
    public bool? ShowDialog(OperationConfirmConfig config)
    {
        Apply(config);
        ShowDialog();
        return Choice switch
        {
            OperationConfirmChoice.Confirm => true,
            OperationConfirmChoice.Decline => false,
            _ => null
        };
    }

    private void Choose(OperationConfirmChoice choice)
    {
        Choice = choice;
        Close();
    }

    private void Apply(OperationConfirmConfig config)
    {
        Title = config.WindowTitle;
        SetHeaderIcon(config.IconAssetPath);
        TitleText.Text = config.Title;
        SetText(SubtitleText, config.Subtitle);
        SetText(IntroText, config.IntroText);
        foreach (var section in config.Sections)
        {
            SectionsPanel.Children.Add(new TextBlock
            {
                Text = section.Title,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 2)
            });
            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            HelpInfoTextFormatter.Apply(description, section.Description, section.HighlightPhrases);
            SectionsPanel.Children.Add(description);
        }

        SetText(WarningText, config.WarningText);
        WarningPanel.Visibility = WarningText.Visibility;
        ConfirmButton.Content = config.ConfirmButtonText;
        CancelButton.Content = config.CancelButtonText;
        SetText(DeclineButton, config.DeclineButtonText);
    }

    /// <summary>
    /// Empty or unset texts (the config's optional ones are null) hide their element.
    /// </summary>
    private static void SetText(FrameworkElement element, string? text)
    {
        if (element is TextBlock block)
            block.Text = text ?? string.Empty;
        else if (element is ContentControl control)
            control.Content = text;
        element.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetHeaderIcon(string assetPath)
    {
        HeaderIconImage.Source = LoadAsset(assetPath);
        HeaderIconImage.Visibility = HeaderIconImage.Source is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Reads an image from the Assets folder beside the app, or null when it is not there. OnLoad
    /// reads the whole file at once, so the file is not held open.
    /// </summary>
    internal static BitmapImage? LoadAsset(string assetPath)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", assetPath);
        if (!File.Exists(path))
            return null;

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        return image;
    }
}
