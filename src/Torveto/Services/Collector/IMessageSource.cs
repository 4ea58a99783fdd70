/*
 * A named, typed message source that collects messages since an optional last collection time and
 * can test its connection.
 */
using Torveto.Models;

namespace Torveto.Services.Collector;

public interface IMessageSource
{
    string Name { get; }
    MessageType Type { get; }
    Task<IEnumerable<CollectedMessage>> CollectAsync(DateTimeOffset? lastCollectionTime, CancellationToken ct = default);
    Task<bool> TestConnectionAsync(CancellationToken ct = default);
}
