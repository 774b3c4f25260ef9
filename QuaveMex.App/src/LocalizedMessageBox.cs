using System.Windows;
using QuaveMex.App.Localization;

namespace QuaveMex.App;

/// <summary>
/// A message box whose text and caption follow the chosen language (LocalizationService); a null
/// owner shows it without a parent window.
/// </summary>
public static class LocalizedMessageBox
{
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        var localizedText = LocalizationService.LocalizeDisplayText(text);
        var localizedCaption = LocalizationService.LocalizeDisplayText(caption);
        return owner is null
            ? MessageBox.Show(localizedText, localizedCaption, buttons, image)
            : MessageBox.Show(owner, localizedText, localizedCaption, buttons, image);
    }
}
