using System.Windows;
using System.Windows.Controls;
using QuaveMex.App.Models;
using QuaveMex.App.Services;

namespace QuaveMex.App.Views.Controls;

/* Режим открытия подробностей по диску. */
internal enum DriveDetailsMode
{
    /// <summary>
    /// Inline is the zero value and therefore the default mode.
    /// </summary>
    Inline,
    Window
}
