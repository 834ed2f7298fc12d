/*
 * Severity levels, ordered from Trace (0) up to Critical (3).
 */
namespace belmetro.core.Common;

public enum SeverityLevel
{
    Trace,
    Info,
    Warning,
    Critical,
}
