/*
 * Two SMART diagnostics status scales, overall health and interface state, with explicit values
 * from zero.
 */
namespace QuaveMex.App.Services.Smart;

/* Верхнеуровневый статус диагностики. */
public enum SmartHealthStatus
{
    Good = 0,
    Attention = 1,
    Warning = 2,
    Bad = 3,
    Critical = 4
}

/* Статус интерфейса. */
public enum SmartInterfaceStatus
{
    Ok = 0,
    Notice = 1
}
