using System;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Цвет кольца ресурса по проценту остатка. Шкала одна для всех применений карточки диска:
/// индикаторы колец, строки удалённого списка и диагностическое окно.
/// </summary>
public static class RingColorScale
{
    /// <summary>
    /// Опорные точки шкалы от 100 к 0: от зелёного через жёлтый и оранжевый к красному;
    /// ниже 44 цвет больше не меняется.
    /// </summary>
    private static readonly (double Percent, Rgb Color)[] Anchors =
    [
        (100, new Rgb(0x27, 0x82, 0x4F)),
        ( 90, new Rgb(0x2d, 0x8d, 0x53)),
        ( 85, new Rgb(0x42, 0x9b, 0x48)),
        ( 80, new Rgb(0x5a, 0xa6, 0x40)),
        ( 75, new Rgb(0x8c, 0xb9, 0x39)),
        ( 70, new Rgb(0xa9, 0xc0, 0x30)),
        ( 65, new Rgb(0xcd, 0xbb, 0x24)),
        ( 60, new Rgb(0xdd, 0xaf, 0x20)),
        ( 59, new Rgb(0xe0, 0xa0, 0x1f)),
        ( 52, new Rgb(0xdc, 0x76, 0x20)),
        ( 45, new Rgb(0xcf, 0x45, 0x2c)),
        ( 44, new Rgb(0xc5, 0x37, 0x2d)),
        (  0, new Rgb(0xc5, 0x37, 0x2d)),
    ];

    /// <summary>Цвет для процента остатка; линейная интерполяция по опорным точкам.</summary>
    public static Rgb ColorFor(double percent)
    {
        // Clamping keeps out-of-range input on the scale: 120 gets the 100 colour and -5 the 0
        // colour.
        var value = Math.Clamp(percent, 0, 100);
        for (var i = 0; i < Anchors.Length - 1; i++)
        {
            var (upperPercent, upperColor) = Anchors[i];
            var (lowerPercent, lowerColor) = Anchors[i + 1];
            // Anchors go downward, so the first pair with lower ≤ value ≤ upper wins; a value
            // equal to an anchor takes the upper pair, factor 1, and gets exactly that anchor's
            // colour.
            if (!(value > upperPercent) && !(value < lowerPercent))
            {
                var span = upperPercent - lowerPercent;
                // Example: 62.5 between 65 and 60 gives factor 0.5, halfway between the two
                // colours.
                var factor = span == 0 ? 0 : (upperPercent - value) / span;
                return new Rgb(Lerp(upperColor.R, lowerColor.R, factor),
                    Lerp(upperColor.G, lowerColor.G, factor),
                    Lerp(upperColor.B, lowerColor.B, factor));
            }
        }

        // Unreachable after the clamp since the table covers 0..100; kept as the lowest colour so
        // a value always comes back.
        return Anchors[^1].Color;
    }

    /// <summary>
    /// Rounds halves away from zero; t in 0..1 keeps the result inside the byte range.
    /// </summary>
    private static byte Lerp(byte from, byte to, double t) =>
        (byte)Math.Round(from + (to - from) * t, MidpointRounding.AwayFromZero);

    /// <param name="R">Красный канал 0-255.</param>
    /// <param name="G">Зелёный канал 0-255.</param>
    /// <param name="B">Синий канал 0-255.</param>
    public readonly record struct Rgb(byte R, byte G, byte B)
    {
        /// <summary>Цвет в формате #RRGGBB.</summary>
        public string Hex => $"#{R:X2}{G:X2}{B:X2}";
    }
}
