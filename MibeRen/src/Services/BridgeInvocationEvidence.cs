using System.IO;
using System.Text;

namespace MibeRen.Services;

/// <summary>
/// Selects log evidence once for a foreground bridge attempt.
/// For a file that existed before the temporary helper started, only bytes
/// appended after the pre-spawn snapshot belong to the attempt. A retry may
/// reuse the failed launch's transaction ID yet remain a different attempt;
/// newly-created files therefore start from byte zero.
/// </summary>
internal sealed class BridgeInvocationEvidence
{
    private readonly string _path;
    private readonly long _initialLength;

    internal BridgeInvocationEvidence(string path)
    {
        _path = path;
        // A missing or unreadable file counts as length 0, so a file created by the helper is read
        // from its first byte.
        try { _initialLength = new FileInfo(path).Length; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _initialLength = 0;
        }
    }

    internal string ReadCurrent()
    {
        try
        {
            // Keeps the last 16 non-blank lines and removes the \r from CRLF endings.
            var lines = ReadText()
                .Split('\n')
                .Select(line => line.TrimEnd('\r'))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .TakeLast(16);
            var text = string.Join(Environment.NewLine, lines);
            return text.Length == 0
                ? "이번 호출에서 아직 기록된 적용 단계가 없습니다."
                : text;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "이번 호출의 적용 기록을 읽지 못했습니다: " + exception.Message;
        }
    }

    internal string ReadText()
    {
        using var stream = new FileStream(
            _path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var currentLength = stream.Length;
        // A file shorter than the snapshot is taken as replaced or truncated and is read from byte
        // 0.
        var start = currentLength < _initialLength ? 0 : _initialLength;
        // The helper appends one flushed line per observable phase. The caller
        // reads after a failing bridge has cleaned up and into the next user
        // wait, so even a catastrophically oversized line is already complete.
        // Bound the retained tail while retaining its most recent phases.
        var effectiveStart = Math.Max(start, currentLength - 65_536);
        stream.Seek(effectiveStart, SeekOrigin.Begin);
        // The cast cannot overflow because at most 65,536 bytes are read.
        var bytes = new byte[(int)(currentLength - effectiveStart)];
        var used = 0;
        while (used < bytes.Length)
        {
            var read = stream.Read(bytes, used, bytes.Length - used);
            if (read == 0) break;
            used += read;
        }
        var text = Encoding.UTF8.GetString(bytes, 0, used);
        if (effectiveStart > start)
        {
            // The tail begins after an arbitrary byte offset; discard a line
            // that started before the requested lower bound.
            var boundary = text.IndexOf('\n');
            // A tail with no newline holds only the discarded partial line, so it yields nothing.
            text = boundary < 0 ? "" : text[(boundary + 1)..];
        }
        return text;
    }

    internal string ReadTextOrEmpty()
    {
        // Read failures return an empty string instead of an error message.
        try { return ReadText(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return ""; }
    }
}
