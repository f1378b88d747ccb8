/*
 * Immutable records holding a snapshot of IIS log collection: read positions for each file plus
 * overall collector status and errors.
 */
namespace Privedor.Guard.Collectors.Windows;
public sealed record IisLogFileDiagnostic(string Path, long Offset, long Length, DateTime LastWriteUtc);
public sealed record IisLogDiagnostics(bool Enabled, bool Running, string[] Roots, IisLogFileDiagnostic[] Files, int FilesSeen, DateTimeOffset? LastReadAt, string? LastFile, string? CursorFile, string? LastError);
