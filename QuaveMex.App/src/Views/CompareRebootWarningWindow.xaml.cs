/*
 * Shows a warning before comparing, fills its texts from localized strings, and returns the user's
 * choice through DialogResult: false for cancel, true to compare now.
 */
using System.Windows;
using QuaveMex.App.Localization;

namespace QuaveMex.App.Views;

public partial class CompareRebootWarningWindow : Window
{
    public CompareRebootWarningWindow()
    {
        InitializeComponent();
        // Texts are set after InitializeComponent because the named XAML elements exist only once
        // it has run.
        TitleText.Text = LocalizationService.Get("Ui_Before_Comparing");
        MessageText.Text = LocalizationService.Get("Ui_For_A_More_Accurate_Comparison_Restart_The_Computer_After_Applying_The_O");
        NoteText.Text = LocalizationService.Get("Ui_You_Can_View_The_Result_Without_Restarting_But_It_May_Be_Less_Accurate");
        CancelButton.Content = LocalizationService.Get("Op15_Btn_Cancel");
        ContinueButton.Content = LocalizationService.Get("Ui_Compare_Now");

        CancelButton.Click += (_, _) =>
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog, whose
            // return value it becomes.
            DialogResult = false;
            Close();
        };
        ContinueButton.Click += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
    }
}
