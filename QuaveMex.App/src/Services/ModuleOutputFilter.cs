/*
 * Sorts single lines of script console output into echoed command traces, fake warnings and real
 * warnings, and turns real ones into text for the main window. The checks build on each other:
 * every command trace also counts as a fake warning, a real warning must not be fake, and only
 * real warnings are rewritten for display. The class is static and holds no state, so calls can
 * come in any order.
 */
using System;

namespace QuaveMex.App.Services;

/// <summary>
/// Фильтр ложных WARN из cmd echo и строк вида "> echo [WARN]" / "call :logwarn".
/// </summary>
internal static class ModuleOutputFilter
{
    public static bool IsCommandEchoTrace(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var trimmed = line.Trim();

        // A drive path such as "C:\tools>" together with '>' looks like an echoed cmd prompt. Both
        // may appear anywhere in the line, so "[WARN] C:\x > y" also counts as a trace.
        if (trimmed.Contains(":\\") && trimmed.Contains('>'))
        {
            return true;
        }

        if (trimmed.Contains('>') && trimmed.Contains("echo", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (trimmed.StartsWith("echo ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("@echo ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Prefix match, so "call :logwarn" and any other "call :log…" label are caught too.
        if (trimmed.StartsWith("call :log", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("call :lorvolio_out", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (trimmed.StartsWith("if ", StringComparison.OrdinalIgnoreCase)
            && trimmed.Contains("echo", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static bool IsFakeWarnLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Every trace line is treated as fake, so this check accepts everything IsCommandEchoTrace
        // accepts.
        if (IsCommandEchoTrace(line))
        {
            return true;
        }

        var trimmed = line.Trim();
        if (trimmed.Contains("echo [WARN]", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Broader than the previous check: "[WARN] echo failed" has both words and is counted as
        // fake.
        if (trimmed.Contains("echo", StringComparison.OrdinalIgnoreCase)
            && trimmed.Contains("[WARN]", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>Только строки, начинающиеся с реального [WARN] (не trace).</summary>
    public static bool IsRealWarnOutput(string? line)
    {
        if (IsFakeWarnLine(line))
        {
            return false;
        }

        // A null line gives null here, and comparing with true turns that into false.
        return line?.TrimStart().StartsWith("[WARN]", StringComparison.OrdinalIgnoreCase) == true;
    }

    public static bool ShouldSuppressFromMainUi(string? line)
        => IsCommandEchoTrace(line) || IsFakeWarnLine(line);

    /// <summary>Человекочитаемый текст для главного окна.</summary>
    public static string? NormalizeWarnForUi(string? line)
    {
        if (!IsRealWarnOutput(line))
        {
            return null;
        }

        // Safe to dereference because IsRealWarnOutput rejects null. Example: "  [WARN] disk low "
        // becomes "Замечание: disk low".
        var body = line!.Trim();
        if (body.StartsWith("[WARN]", StringComparison.OrdinalIgnoreCase))
        {
            body = body["[WARN]".Length..].Trim();
        }

        return $"Замечание: {body}";
    }
}
