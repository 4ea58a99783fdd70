/*
 * Runs collection cycles on a timer: RunCycleAsync walks each registered source in order, fetches
 * messages newer than that source's last scan time, fills in Category, Tags and Entities with the
 * rule analyzer, then passes the batch to the memory service for import. A zero-wait semaphore
 * keeps cycles from overlapping, so a tick that lands during a running cycle returns 0 at once. A
 * failing source is logged through the Log event and the loop moves on to the next source;
 * cancellation ends the cycle and returns the count imported so far.
 */
using System.Collections.Concurrent;
using System.Threading;
using Torveto.Models;

namespace Torveto.Services.Collector;

public class CollectorService : IDisposable
{
    private readonly MemoryService _memory;
    private Timer? _timer;
    private readonly RuleBasedAnalyzer _analyzer = new();
    private readonly List<IMessageSource> _sources = new();
    /// <summary>
    /// Keyed by source name; a source not yet present reads as the default DateTimeOffset, and that
    /// default is passed as its first lower bound.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastRun = new();
    private readonly SemaphoreSlim _cycleGate = new(1, 1);

    public event Action<string>? Log;

    public bool Running => _timer is not null;
    public IReadOnlyList<IMessageSource> Sources => _sources;

    public CollectorService(MemoryService memory)
    {
        _memory = memory;
    }

    public void SetSources(IEnumerable<IMessageSource> sources)
    {
        _sources.Clear();
        _sources.AddRange(sources);
    }

    /// <summary>启动定时采集。首次采集在 5 秒后执行。</summary>
    public void Start(int intervalMinutes)
    {
        _timer?.Dispose();
        if (intervalMinutes < 1) intervalMinutes = 1;
        // The returned task is discarded; overlapping ticks are handled by the gate inside the
        // cycle, not by the timer.
        _timer = new Timer(_ => _ = RunCycleAsync(), null,
            TimeSpan.FromSeconds(5),
            TimeSpan.FromMinutes(intervalMinutes));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>执行一次采集。</summary>
    public async Task<int> RunCycleAsync(CancellationToken ct = default)
    {
        // Zero timeout: if another cycle holds the gate, this call returns 0 at once instead of
        // queueing.
        if (!await _cycleGate.WaitAsync(0, ct)) return 0;
        var total = 0;
        try
        {
            foreach (var source in _sources)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    _lastRun.TryGetValue(source.Name, out var last);
                    var scannedAt = DateTimeOffset.UtcNow; // 扫描开始之后写入的文件留给下一轮

                    var messages = (await source.CollectAsync(last, ct)).ToList();
                    if (messages.Count == 0)
                    {
                        Log?.Invoke(source.Name + " 无新消息");
                        continue;
                    }

                    // 入库前先规则分析，让消息的 Category/Tags/Entities 也能立即被搜索命中。
                    foreach (var m in messages)
                    {
                        var analysis = _analyzer.Analyze(m);
                        m.Category = analysis.Category;
                        m.Tags = analysis.Tags;
                        m.Entities = analysis.Entities;
                    }

                    var (imported, skipped) = _memory.IngestMessages(messages);
                    // Advanced only after ingest returns; a throwing source or ingest keeps the
                    // old timestamp, so the same window is tried again next cycle, and an empty
                    // result also leaves it unchanged.
                    _lastRun[source.Name] = scannedAt;
                    total += imported;

                    Log?.Invoke($"从 {source.Name} 采集到 {messages.Count} 条，入库 {imported} 条，跳过 {skipped} 条");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Log?.Invoke($"采集 {source.Name} 失败：{ex.Message}");
                    // 显式吞异常不向上传播，让其它源继续工作。
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { _cycleGate.Release(); }
        return total;
    }

    public void Dispose()
    {
        Stop();
        _cycleGate.Dispose();
    }
}
