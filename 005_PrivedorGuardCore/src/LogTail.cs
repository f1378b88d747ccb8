namespace Privedor.Guard.Core;

/// <summary>
/// Shared by the collectors that tail log files line by line and store the stream position.
/// </summary>
public static class LogTail
{
    /// <summary>
    /// A last line without its line break is still being written. When the reader has just
    /// returned such a line, the stream is moved back to the line's start and true is returned: the
    /// caller stops there, so the next pass reads the line whole.
    /// </summary>
    public static bool RewindUnfinishedLine(StreamReader reader, Stream stream, string line)
    {
        if (!reader.EndOfStream) return false;
        stream.Seek(-1, SeekOrigin.Current);
        if (stream.ReadByte() is '\n' or '\r') return false;
        stream.Position -= reader.CurrentEncoding.GetByteCount(line);
        return true;
    }
}
