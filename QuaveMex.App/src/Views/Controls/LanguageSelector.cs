using System.Windows.Controls;
using QuaveMex.App.Localization;

namespace QuaveMex.App.Views.Controls;

/// <summary>
/// The main window's language switch (Russian, English). Picking a language raises CultureChosen
/// with its culture name; SetCurrentCulture only shows a culture and raises nothing.
/// </summary>
public sealed class LanguageSelector : ComboBox
{
    /// <summary>
    /// This flag is set while the selection is changed in code, so SelectionChanged does not report
    /// it as a user choice.
    /// </summary>
    private bool _settingCulture;

    public event EventHandler<string>? CultureChosen;

    public LanguageSelector()
    {
        Items.Add(new ComboBoxItem { Content = LocalizationService.Get("Language_Name_Russian"), Tag = LocalizationService.RussianCultureName });
        Items.Add(new ComboBoxItem { Content = LocalizationService.Get("Language_Name_English"), Tag = LocalizationService.EnglishCultureName });
        // This runs before the handler is attached, so the initial selection never raises
        // CultureChosen.
        SetCurrentCulture(LocalizationService.CurrentCultureName);
        SelectionChanged += (_, _) =>
        {
            // A null selection, such as after an unknown culture name, raises nothing.
            if (!_settingCulture && SelectedItem is ComboBoxItem { Tag: string cultureName })
            {
                CultureChosen?.Invoke(this, cultureName);
            }
        };
    }

    public void SetCurrentCulture(string cultureName)
    {
        _settingCulture = true;
        try
        {
            // Names are matched ignoring case. An unknown name makes FirstOrDefault return null,
            // which clears the selection.
            SelectedItem = Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals((string)item.Tag, cultureName, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _settingCulture = false;
        }
    }
}
