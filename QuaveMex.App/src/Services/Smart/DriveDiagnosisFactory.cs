using System.Text.Json;

namespace QuaveMex.App.Services.Smart;

/// <summary>
/// Единственная сборка полной диагностики накопителя из сырого ответа smartctl:
/// оценка, причины, температура, рекомендация. Файловую и снимочную ветки держит
/// эта общая точка, чтобы они не отставали друг от друга.
/// </summary>
public static class DriveDiagnosisFactory
{
    /// <summary>
    /// Runs the health engine first, then reuses the result for temperature, kind hint and verdict.
    /// </summary>
    public static DriveDiagnosis? FromSmartctlJson(JsonElement root)
        => FromSmartctlJson(root, SmartHealthScoreEngine.Evaluate(root));

    /// <summary>Уже построенную оценку используют повторно, чтобы не разбирать JSON второй раз.</summary>
    public static DriveDiagnosis? FromSmartctlJson(JsonElement root, SmartHealthResult health)
        => DriveDiagnosisBuilder.Evaluate(
            health,
            SmartTemperatureAssessor.Assess(root, health.DriveKind),
            health.DriveKind);
}
