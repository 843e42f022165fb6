/*
 * Warnings-only filtering applies first; timing lines stay hidden unless diagnostics are on; then
 * a trimmed, case-insensitive substring query applies, and a null message counts as empty.
 */
namespace DS4Windows;

internal static class NexusLogFilter
{
    internal static bool Matches(string? message, bool warning, string query, bool warningsOnly, bool showDiagnostics)
    {
        if (warningsOnly && !warning) return false;
        if (!showDiagnostics && !warning && (message ?? "").StartsWith("[ProfileEditorTiming]", StringComparison.Ordinal))
            return false;
        return string.IsNullOrWhiteSpace(query) || (message ?? "").Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
