/*
 * Marks features as locked in the free edition by restyling named buttons and layering a
 * ProEditionChrome overlay over named cards, but only while EditionVisualState.ShowProChrome is
 * true. ApplyFreeEditionVisuals finds each target by searching the visual tree, so elements not
 * yet in the tree are skipped, since every helper returns on null. Styles and the border brush
 * come from application resources through FindResource.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaveMex.App.Views;

namespace QuaveMex.App;

public static class ProVisualApplier
{
	public static void ApplyFreeEditionVisuals(DependencyObject root)
	{
		if (!EditionVisualState.ShowProChrome)
			return;

		ApplyLockedCard(FindByName<Border>(root, "ProCardCriticalErrors"));
		ApplyLockedCard(FindByName<Border>(root, "ProCardStartup"));
		ApplyLockedCard(FindByName<Border>(root, "ProCardLightOptimal"));
		ApplyLockedCard(FindByName<Border>(root, "ProCardLightMaximum"));
		ApplyLockedCard(FindByName<Border>(root, "ProCardRepairWindows"));
		ApplyLockedSecondaryButton(FindByName<Button>(root, "ProBtnTechnicalReport"));
		ApplyLockedPrimaryButton(FindByName<Button>(root, "ProBtnQuickRestore"));
		ApplyLockedPrimaryButton(FindByName<Button>(root, "ProBtnInternetDeep"));
		ApplyLockedAccentButton(FindByName<Button>(root, "ProBtnCleanPro"));
		ApplyLockedPrimaryButton(FindByName<Button>(root, "ProBtnAskQuestion"));
	}

	public static void ApplyStressTestProVisuals(Border? standardModeCard, Border? maximumModeCard)
	{
		if (!EditionVisualState.ShowProChrome)
			return;

		ApplyLockedCard(standardModeCard);
		ApplyLockedCard(maximumModeCard);
	}

	public static void ApplyLockedCard(Border? card)
	{
		if (card == null || !EditionVisualState.ShowProChrome)
			return;

		// A card already wrapped with chrome is left alone, so repeated calls never nest wrappers.
		if (card.Child is Grid existing && HasProChrome(existing))
			return;

		UIElement? originalContent = card.Child;
		Grid wrapper = new();
		// The Border must release its child before the Grid can adopt it, since an element can
		// have only one parent.
		card.Child = wrapper;
		wrapper.Children.Add(originalContent);
		// Added last, so the overlay draws above the original content.
		wrapper.Children.Add(new ProEditionChrome());
		card.ClipToBounds = true;
		card.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("BeeBorder");
	}

	public static void ApplyLockedPrimaryButton(Button? button)
	{
		if (button == null || !EditionVisualState.ShowProChrome)
			return;

		button.Style = (Style)System.Windows.Application.Current.FindResource("ProLockedPrimaryButton");
	}

	public static void ApplyLockedSecondaryButton(Button? button)
	{
		if (button == null || !EditionVisualState.ShowProChrome)
			return;

		button.Style = (Style)System.Windows.Application.Current.FindResource("ProLockedSecondaryButton");
	}

	public static void ApplyLockedAccentButton(Button? button)
	{
		if (button == null || !EditionVisualState.ShowProChrome)
			return;

		button.Style = (Style)System.Windows.Application.Current.FindResource("ProLockedAccentButton");
	}

	private static bool HasProChrome(Panel panel)
	{
		foreach (object? child in panel.Children)
		{
			if (child is ProEditionChrome)
				return true;
		}
		return false;
	}

	private static T? FindByName<T>(DependencyObject root, string name)
		where T : FrameworkElement
	{
		// A name match of the wrong type yields null without searching its descendants, and the
		// caller moves on to the next sibling.
		if (root is FrameworkElement element && element.Name == name)
			return element as T;

		// Depth-first in child order, returning the first match.
		int count = VisualTreeHelper.GetChildrenCount(root);
		for (int i = 0; i < count; i++)
		{
			T? found = FindByName<T>(VisualTreeHelper.GetChild(root, i), name);
			if (found != null)
				return found;
		}

		return null;
	}
}
