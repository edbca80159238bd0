namespace DesktopGauge.Diagnostics;

/// <summary>A written diagnostics report: its text, its file and the folder that holds it.</summary>
public sealed record DiagnosticsReport(string Text, string ReportPath, string DirectoryPath);
