using System.Windows;
using QuaveMex.App.Localization;

namespace QuaveMex.App.Views;

/// <summary>
/// The Pro offer shown when a Free user picks a Pro feature: true means the user asked to buy Pro,
/// false or null that the offer was put off.
/// </summary>
public partial class ProRequiredWindow : Window
{
    public ProRequiredWindow()
    {
        InitializeComponent();
        Title = LocalizationService.Get("ProOffer_Title");
        TitleText.Text = LocalizationService.Get("ProOffer_Title");
        MessageText.Text = LocalizationService.Get("ProOffer_Text");
        BuyButton.Content = LocalizationService.Get("ProOffer_Buy");
        LaterButton.Content = LocalizationService.Get("ProOffer_Later");
        BuyButton.Click += (_, _) => DialogResult = true;
    }
}
