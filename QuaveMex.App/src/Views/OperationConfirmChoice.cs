using QuaveMex.App.Models;
using QuaveMex.App.Views.Controls;

namespace QuaveMex.App.Views;

/* Стандартный выбор для окна подтверждения действия. */
public enum OperationConfirmChoice
{
    /// <summary>
    /// Cancel is the zero value, so an unassigned choice means Cancel, not Decline.
    /// </summary>
    Cancel,
    Decline,
    Confirm
}
