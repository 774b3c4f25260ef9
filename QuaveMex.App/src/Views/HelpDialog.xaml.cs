using System.Windows;
using System.Windows.Controls;
using QuaveMex.App.Localization;

namespace QuaveMex.App.Views;

/* Режим раскладки окна "О программе". */
public enum HelpInfoLayout
{
    /// <summary>
    /// Standard is the zero value, so it is the default layout.
    /// </summary>
    Standard,
    CompactTwoColumn
}

/// <summary>
/// The help window: a header, an intro and the sections, one under another (Standard) or side
/// by side in two columns (CompactTwoColumn).
/// </summary>
public partial class HelpDialog : Window
{
    public HelpDialog(HelpInfoContent content)
    {
        InitializeComponent();
        // The work area caps the height that SizeToContent grows, so the button stays on screen.
        SourceInitialized += (_, _) => MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 40);
        Title = content.WindowTitle;
        HeaderIconImage.Source = OperationConfirmWindow.LoadAsset(content.IconAssetPath);
        HeaderIconImage.Visibility = HeaderIconImage.Source is null ? Visibility.Collapsed : Visibility.Visible;
        TitleText.Text = content.Title;
        SubtitleText.Text = content.Subtitle;
        SubtitleText.Visibility = string.IsNullOrWhiteSpace(content.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        IntroText.Text = content.IntroText;
        IntroText.Visibility = string.IsNullOrWhiteSpace(content.IntroText) ? Visibility.Collapsed : Visibility.Visible;
        if (content.Layout == HelpInfoLayout.CompactTwoColumn)
        {
            Width = 860;
            SectionsGrid.Columns = 2;
        }

        foreach (var section in content.Sections)
        {
            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            HelpInfoTextFormatter.Apply(description, section.Description, section.HighlightPhrases);
            SectionsGrid.Children.Add(new Border
            {
                BorderBrush = (System.Windows.Media.Brush)FindResource("BeeBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 6, 8, 6),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = section.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) },
                        description
                    }
                }
            });
        }

        // The close button is the dialog's cancel button, which closes it without a handler.
        CloseButton.Content = LocalizationService.Get("Ui_Close");
    }
}
