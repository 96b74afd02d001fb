using Bravibex.Domain;

namespace Bravibex.Infrastructure;

/// <summary>Parsed sessions by file path, each file parsed again only when its length or write time changed.</summary>
internal sealed class SessionCache
{
    private readonly Dictionary<string, (long Length, DateTime WrittenAt, AgentSession Session)> _parsed = new(StringComparer.Ordinal);

    public AgentSession Read(AgentSource source, FileInfo file)
    {
        if (!_parsed.TryGetValue(file.FullName, out var entry) || entry.Length != file.Length || entry.WrittenAt != file.LastWriteTimeUtc)
        {
            entry = (file.Length, file.LastWriteTimeUtc, SessionFiles.Read(source, file.FullName));
            _parsed[file.FullName] = entry;
        }
        return entry.Session;
    }
}
