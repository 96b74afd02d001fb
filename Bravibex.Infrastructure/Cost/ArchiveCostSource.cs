using Bravibex.Domain;
using Bravibex.Infrastructure.Archiving;

namespace Bravibex.Infrastructure.Cost;

/// <summary>
/// One agent's priced responses, read from the archive so that sessions the agent deleted still
/// count. Each response is priced by <see cref="CostCalculator"/> over <see cref="PricingTable.Current"/>.
/// </summary>
public sealed class ArchiveCostSource : ICostSource
{
    private readonly SessionArchive _archive;
    private readonly AgentSource _source;
    private readonly CostCalculator _calculator = new(PricingTable.Current());

    public ArchiveCostSource(SessionArchive archive, AgentSource source)
    {
        _archive = archive;
        _source = source;
    }

    public async Task<IReadOnlyList<CostEntry>> LoadEntriesAsync(CancellationToken cancellationToken)
    {
        var sessions = await _archive.LoadAsync(_source, cancellationToken);
        return sessions
            .SelectMany(session => session.Responses.Select(response => new CostEntry(
                DateOnly.FromDateTime(response.At.LocalDateTime),
                _source.Label(),
                session.Project,
                ModelFamily.Of(response.ModelId),
                response.Usage,
                _calculator.Calculate(response.ModelId, response.Usage))))
            .ToList();
    }
}
