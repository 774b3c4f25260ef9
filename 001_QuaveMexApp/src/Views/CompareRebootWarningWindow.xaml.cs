using System.Windows;

namespace QuaveMex.App.Views;

public partial class CompareRebootWarningWindow : Window
{
    public CompareRebootWarningWindow()
    {
        InitializeComponent();

        CancelButton.Click += (_, _) =>
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog; false
            // reports cancel.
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
