using System.Windows;
using System.Windows.Controls;

namespace QuaveMex.App.Localization;

/// <summary>
/// Gives a XAML element its text from a resource key: loc:Loc.Key="Main_Nav_Help" puts
/// LocalizationService.Get("Main_Nav_Help") into a TextBlock's Text or a button's or checkbox's
/// Content when the element is created. A language switch builds the window anew, so the texts
/// follow the chosen language.
/// </summary>
public static class Loc
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(Loc), new PropertyMetadata(null, OnKeyChanged));

    public static string? GetKey(DependencyObject element) => (string?)element.GetValue(KeyProperty);

    public static void SetKey(DependencyObject element, string? value) => element.SetValue(KeyProperty, value);

    private static void OnKeyChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        var text = LocalizationService.Get(e.NewValue as string ?? string.Empty);
        switch (element)
        {
            case TextBlock block:
                block.Text = text;
                break;
            case ContentControl control:
                control.Content = text;
                break;
        }
    }
}
