/*
 * Lowercase string codes for problem reporting: four severity levels, the two sources that can
 * file a report (shell and gateway), and four incident statuses.
 */
namespace Nexus.Shared.DTOs;

public static class ProblemReportSeverities
{
    public const string Info = "info";
    public const string Warning = "warning";
    public const string Error = "error";
    public const string Critical = "critical";
}

public static class ProblemReportSources
{
    public const string Shell = "shell";
    public const string Gateway = "gateway";
}

public static class ProblemIncidentStatuses
{
    public const string Open = "open";
    public const string Acknowledged = "acknowledged";
    public const string Resolved = "resolved";
    public const string Muted = "muted";
}
