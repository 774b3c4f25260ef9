using System.Windows;
using QuaveMex.App.Localization;
using QuaveMex.App.Services;

namespace QuaveMex.App.Views;

/// <summary>
/// Shows a report file read-only, with its path above the text.
/// </summary>
public partial class ReportWindow : Window
{
    public ReportWindow(string title, string path)
    {
        InitializeComponent();
        Title = title;
        PathText.Text = path;
        // Module reports are written in Russian; in another language their known lines are translated.
        ReportText.Text = LocalizationService.LocalizeStructuredLines(ReportTextEncoding.ReadText(path));
        CloseButton.Content = LocalizationService.Get("Ui_Close");
        CloseButton.Click += (_, _) => Close();
    }
}
