/*
 * Defines the colours of drive cards as static brushes: shared neutral and brand brushes, plus one
 * LevelColors set for each drive level, picked through Of. Every brush is made by FromHex, which
 * freezes it, so one instance can be reused by every card. Any level outside the listed five falls
 * back to the grey NoData set.
 */
using System.Windows.Media;
using QuaveMex.App.Services.Smart;

namespace QuaveMex.App.Views.Controls;

/// <summary>Цвета карточек накопителей: общие кисти и набор цветов на каждый уровень состояния.</summary>
internal static class DriveCardPalette
{
    /// <summary>Text is for words and glyphs, Tint the chip background, Border its frame, Ring a bullet.</summary>
    internal sealed record LevelColors(Brush Text, Brush Tint, Brush Border, Brush Ring);

    public static readonly Brush CardBorder = FromHex("#E4E6E9");
    public static readonly Brush Track = FromHex("#E9ECEF");
    public static readonly Brush Text = FromHex("#151515");
    public static readonly Brush Muted = FromHex("#60646B");
    public static readonly Brush Divider = FromHex("#E2E5E9");
    public static readonly Brush DetailsBackground = FromHex("#F7F9FB");
    public static readonly Brush BrandOrange = FromHex("#F08A24");
    public static readonly Brush BrandOrangeDark = FromHex("#B76006");
    public static readonly Brush BrandSoftOrange = FromHex("#FFF7EC");
    public static readonly Brush BrandOrangeBorder = FromHex("#F3D0A6");

    /// <summary>
    /// The arguments run in the record's order: text, tint, border, ring.
    /// </summary>
    private static readonly LevelColors Good = Colors("#237A3B", "#F7FBF7", "#CDE9D0", "#2D8D53");
    private static readonly LevelColors Notice = Colors("#8A6500", "#FFFBEB", "#F5DFA0", "#D6A419");
    private static readonly LevelColors Warning = Colors("#B54708", "#FFF7EC", "#F3D0A6", "#E07B1F");
    private static readonly LevelColors Serious = Colors("#B42318", "#FFF0F0", "#F2B8B5", "#D92D20");
    private static readonly LevelColors Critical = Colors("#912018", "#FDECEA", "#E8A19B", "#C5372D");
    private static readonly LevelColors NoData = Colors("#667085", "#F4F5F7", "#E2E5E9", "#A3ABB8");

    /// <summary>
    /// Any level not listed here, including an undefined enum value, gets the NoData colours.
    /// </summary>
    public static LevelColors Of(DriveLevel level) => level switch
    {
        DriveLevel.Good => Good,
        DriveLevel.Notice => Notice,
        DriveLevel.Warning => Warning,
        DriveLevel.Serious => Serious,
        DriveLevel.Critical => Critical,
        _ => NoData,
    };

    /// <summary>Frozen, so the brush can be shared by every card and window.</summary>
    public static SolidColorBrush FromHex(string hex)
    {
        // A malformed colour string throws here, and since the callers are static initializers,
        // the whole class fails to initialize.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush read-only, which lets WPF share it across elements and threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds one level's set, freezing each of its four brushes through FromHex.
    /// </summary>
    private static LevelColors Colors(string text, string tint, string border, string ring) =>
        new(FromHex(text), FromHex(tint), FromHex(border), FromHex(ring));
}
