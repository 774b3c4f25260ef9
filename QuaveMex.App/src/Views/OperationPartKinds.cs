/*
 * Internal enums for operation button kinds, message tones and stage display states.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.App.Views;

internal enum OpButtonKind
{
    Primary,
    Secondary,
    Accent
}

internal enum OpTone
{
    Neutral,
    Ok,
    Warn,
    Bad,
    Info
}

internal enum StageVisual
{
    /// <summary>
    /// Waiting, the first member, is the default value.
    /// </summary>
    Waiting,
    Active,
    Done,
    Skipped
}
