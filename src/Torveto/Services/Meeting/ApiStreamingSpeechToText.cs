/*
 * Streams PCM audio to a speech-recognition WebSocket service and raises events for interim and
 * finalized sentences. StartAsync connects, sends run-task and blocks until task-started. It then
 * starts a send loop that drains the channel fed by Push, and a receive loop that parses result
 * messages. HandleResult keeps unfinished text per sentence_id in a sorted map to build the
 * preview, and emits a TranscriptSegment when a sentence ends. StopAsync completes the channel and
 * waits for the send loop, so finish-task follows all audio. It then waits up to 10 s for
 * task-finished before cancelling and closing. Push drops audio before start and after stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Torveto.Services.MultiUser;

namespace Torveto.Services.Meeting;

/// <summary>
/// 流式语音转写：Paraformer realtime 风格的 WebSocket 客户端。
///
/// 协议流程：连接 → run-task 指令 → 等待 task-started → 发送音频二进制帧 →
/// 并行接收 result-generated → 发送 finish-task 指令 → 等待 task-finished。
/// </summary>
public sealed class ApiStreamingSpeechToText : IStreamingSpeechToText
{
    private readonly AppConfig _config;
    private readonly string _model;
    /// <summary>
    /// Unbounded, so Push never waits; the send loop is the only reader.
    /// </summary>
    private readonly Channel<byte[]> _queue = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _sendTask;
    private Task? _receiveTask;
    private readonly object _gate = new();
    private readonly SortedDictionary<int, string> _partial = new(); // 未定稿的中间结果按 sentence_id 合并
    /// <summary>
    /// Incremented once per finalized sentence; subtracting one gives zero-based SegmentIndex
    /// values 0, 1, 2…
    /// </summary>
    private int _sentenceIndex;
    /// <summary>
    /// A new id is made on each start; run-task and finish-task must carry the same id.
    /// </summary>
    private string _taskId = string.Empty;
    /// <summary>
    /// These three counters only feed log lines.
    /// </summary>
    private long _pushed;
    private long _sent;
    private long _results;
    /// <summary>
    /// Volatile because Push reads it on caller threads while StartAsync and StopAsync set it.
    /// </summary>
    private volatile bool _started;

    /// <summary>中间结果（尚未定稿的句子），用于打字机预览。</summary>
    public event Action<string>? PartialText;

    /// <summary>已定稿的句子（服务器断句后产出）。</summary>
    public event Action<TranscriptSegment>? SentenceFinalized;

    public event Action<Exception>? Error;

    public ApiStreamingSpeechToText(AppConfig config, string model = "")
    {
        _config = config;
        // A blank model name falls back to the build default.
        _model = string.IsNullOrWhiteSpace(model) ? BuildDefaults.SttModel : model;
    }

    /// <summary>建连并发送 run-task 等待服务端就绪。任一步骤失败抛异常。</summary>
    public async Task StartAsync(string language, CancellationToken cancellationToken = default)
    {
        // A second start while running does nothing.
        if (_started)
        {
            return;
        }

        if (!_config.AiEnabled)
        {
            throw new InvalidOperationException("未配置 API Key，无法使用流式语音转写");
        }

        var asrUrl = _config.AiUseProxy
            ? _config.AsrProxyWebSocketUrl
            : _config.AsrWebSocketUrl;
        // 流式语音转写走服务端中转时，Bearer 用登录 token；否则用客户端自己的 ApiKey。
        var bearer = _config.AiUseProxy
            ? AuthService.SyncToken
            : _config.ApiKey;
        // Only the proxy path checks for a missing bearer; the direct path relies on the AiEnabled
        // check above.
        if (_config.AiUseProxy && string.IsNullOrWhiteSpace(bearer))
        {
            throw new InvalidOperationException("请先登录拾遗账号，语音转写走服务端中转需要登录 token");
        }

        // The socket is kept in _ws only after a successful connect; on failure it is disposed so
        // nothing is left half-open.
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", $"Bearer {bearer}");
        ws.Options.SetRequestHeader("user-agent", "Torveto/1.0");
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);

        // The "D" format gives the hyphenated GUID; the log shows only its first 8 characters.
        _taskId = Guid.NewGuid().ToString("D");
        App.LogInfo($"流式 ASR 连接: {asrUrl} 模型={_model} task={_taskId[..8]}");
        try
        {
            await ws.ConnectAsync(new Uri(asrUrl), cancellationToken);
        }
        catch
        {
            ws.Dispose();
            throw;
        }
        _ws = ws;

        // An empty language hint defaults to "zh".
        var lang = string.IsNullOrWhiteSpace(language) ? "zh" : language;
        // Property names are serialized exactly as written, so their snake_case spelling is part
        // of the wire format. Pushed audio should match the declared 16 kHz PCM.
        var runTask = new
        {
            header = new
            {
                action = "run-task",
                task_id = _taskId,
                streaming = "duplex"
            },
            payload = new
            {
                task_group = "audio",
                task = "asr",
                function = "recognition",
                model = _model,
                parameters = new
                {
                    format = "pcm",
                    sample_rate = 16000,
                    language_hints = new[] { lang },
                    intermediate_result_enabled = true,
                    disfluency_removal_enabled = true
                },
                input = new { }
            }
        };
        await SendJsonAsync(ws, runTask, cancellationToken);
        // The handshake reads the socket directly, before the receive loop exists, so there is
        // never more than one concurrent reader.
        await WaitTaskStartedAsync(ws, cancellationToken);

        // The linked source lets the caller's token stop both loops as well as StopAsync's own
        // Cancel.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Set before the loops start so Push begins accepting chunks right away.
        _started = true;
        _sendTask = Task.Run(() => SendLoopAsync(_cts.Token));
        _receiveTask = Task.Run(() => ReceiveLoopAsync(_cts.Token));
    }

    /// <summary>入队一块 PCM 音频。会话未开或流已结束时静默丢弃。</summary>
    public void Push(byte[] pcm)
    {
        if (!_started || pcm is null || pcm.Length == 0)
        {
            return;
        }

        // TryWrite on an unbounded channel fails only after the writer is completed, i.e. after
        // StopAsync.
        if (_queue.Writer.TryWrite(pcm))
        {
            _pushed++;
            // Logs every 50 chunks, counting 0.08 s per chunk: 50 chunks print as 4.0s.
            if (_pushed % 50 == 0)
            {
                App.LogInfo($"流式 ASR 已入队 {_pushed} 块 / {_pushed * 0.08:F1}s");
            }
        }
    }

    /// <summary>
    /// 优雅关闭：完成队列并等待已入队音频发完 → 发 finish-task →
    /// 等服务端把最后一句吐回来 → 关连接。
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!_started)
        {
            return;
        }
        // Cleared first so Push stops enqueuing. Completing the writer lets ReadAllAsync finish
        // once the queue is drained.
        _started = false;
        _queue.Writer.TryComplete();

        // finish-task 必须排在所有音频数据帧之后：等发送循环把队列发完
        if (_sendTask is not null)
        {
            try
            {
                // Errors are ignored here because the send loop has already reported them through
                // RaiseError.
                await _sendTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        var ws = _ws;
        // If the socket already dropped, finish-task and the wait for the last sentence are
        // skipped.
        if (ws is not null && (ws.State == WebSocketState.Open))
        {
            try
            {
                var finishTask = new
                {
                    header = new
                    {
                        action = "finish-task",
                        task_id = _taskId,
                        streaming = "duplex"
                    },
                    payload = new { input = new { } }
                };
                await SendJsonAsync(ws, finishTask, cancellationToken);

                if (_receiveTask is not null)
                {
                    // 最多等 10s 收尾
                    var receiveCompleted = await Task.WhenAny(
                        _receiveTask,
                        Task.Delay(TimeSpan.FromSeconds(10), cancellationToken)) == _receiveTask;
                    if (receiveCompleted)
                    {
                        // The receive loop catches its own exceptions, so this await only finishes
                        // the wait.
                        await _receiveTask.ConfigureAwait(false);
                    }
                    else
                    {
                        App.LogInfo("流式 ASR 收尾超时（10s）");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 上层主动取消，不阻塞
            }
            catch (Exception ex)
            {
                App.LogInfo("流式 ASR 收尾失败: " + ex.Message);
            }
        }

        try
        {
            // Cancelled only after the finish phase, so the receive loop has had its chance to
            // deliver the last sentence.
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            if (ws is { State: WebSocketState.Open or WebSocketState.CloseReceived })
            {
                // CancellationToken.None keeps the caller's token from cutting off the close
                // handshake.
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
            }
        }
        catch
        {
        }

        App.LogInfo($"流式 ASR 已停止：入队 {_pushed} 块，发送 {_sent} 块，结果 {_results} 条");
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Stop errors are swallowed so that the socket and token source are always disposed.
            await StopAsync();
        }
        catch
        {
        }

        _ws?.Dispose();
        _cts?.Dispose();
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        try
        {
            // The loop ends when the writer is completed and every queued chunk has been read.
            await foreach (var chunk in _queue.Reader.ReadAllAsync(ct))
            {
                var ws = _ws;
                // Once the socket is no longer open, the loop stops and any chunks still queued
                // are not sent.
                if (ws is not { State: WebSocketState.Open })
                {
                    break;
                }
                // Each pushed chunk goes out as one complete binary message.
                await ws.SendAsync(chunk.AsMemory(), WebSocketMessageType.Binary, true, ct);
                _sent++;
                if (_sent == 1)
                {
                    App.LogInfo($"流式 ASR 首块已发送 {chunk.Length}B");
                }
                else if (_sent % 50 == 0)
                {
                    App.LogInfo($"流式 ASR 已发送 {_sent} 块");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            RaiseError(ex);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            // Runs until cancellation, task-finished or task-failed; other event names are
            // ignored.
            while (!ct.IsCancellationRequested)
            {
                // A close frame makes ReceiveJsonAsync throw, which ends the loop through
                // RaiseError.
                using var doc = await ReceiveJsonAsync(_ws!, ct);
                var root = doc.RootElement;
                // A message without a header throws here and also ends the loop.
                var header = root.GetProperty("header");
                var evt = header.TryGetProperty("event", out var e) ? e.GetString() ?? "" : "";

                switch (evt)
                {
                    case "result-generated":
                        HandleResult(root);
                        break;
                    case "task-finished":
                        App.LogInfo("流式 ASR 任务结束");
                        return;
                    case "task-failed":
                        var code = header.TryGetProperty("error_code", out var c) ? c.GetString() ?? "" : "";
                        var msg = header.TryGetProperty("error_message", out var m) ? m.GetString() ?? "" : "";
                        RaiseError(new HttpRequestException($"流式 ASR 任务失败 ({code}): {msg}"));
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            RaiseError(ex);
        }
    }

    private void HandleResult(JsonElement root)
    {
        // Messages without payload.output.sentence are ignored.
        if (!root.TryGetProperty("payload", out var payload)
            || !payload.TryGetProperty("output", out var output)
            || !output.TryGetProperty("sentence", out var sentence))
        {
            return;
        }

        // 心跳消息（heartbeat=true）需要过滤
        if (sentence.TryGetProperty("heartbeat", out var hb) && hb.GetBoolean())
        {
            return;
        }

        // A missing sentence_id is treated as 0.
        var sentenceId = sentence.TryGetProperty("sentence_id", out var sid) ? sid.GetInt32() : 0;
        var text = TranscriptFormatter.Clean(sentence.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "");
        var isEnd = sentence.TryGetProperty("sentence_end", out var end) && end.GetBoolean();

        _results++;
        // Only the first three results and every final result are logged.
        if (_results <= 3 || isEnd)
        {
            App.LogInfo($"流式 ASR 结果 #{_results}: end={isEnd} text={text}");
        }

        string preview;
        lock (_gate)
        {
            // Example: the map holds {0:"你好",1:"今天"} and sentence 0 ends, so the preview becomes
            // "今天".
            if (isEnd)
            {
                _partial.Remove(sentenceId);
            }
            else
            {
                _partial[sentenceId] = text;
            }

            // Values are joined with no separator, in ascending sentence_id order.
            preview = string.Concat(_partial.OrderBy(kv => kv.Key).Select(kv => kv.Value));
        }

        // A final result with blank text still clears its partial entry but produces no segment.
        if (isEnd && !string.IsNullOrWhiteSpace(text))
        {
            // StartTime is the time the result arrived; duration and latency are left at 0.
            var segment = new TranscriptSegment
            {
                SegmentIndex = Interlocked.Increment(ref _sentenceIndex) - 1,
                StartTime = DateTimeOffset.Now,
                DurationSeconds = 0,
                Text = text,
                TranscriptionLatencyMs = 0
            };
            // Handler exceptions are logged so that one bad subscriber cannot stop the receive
            // loop.
            try
            {
                SentenceFinalized?.Invoke(segment);
            }
            catch (Exception ex)
            {
                App.LogInfo("流式定稿回调失败: " + ex.Message);
            }
        }

        try
        {
            // Raised after every result, final ones included, so the preview can shrink once a
            // sentence is finalized.
            PartialText?.Invoke(preview);
        }
        catch (Exception ex)
        {
            App.LogInfo("流式中间结果回调失败: " + ex.Message);
        }
    }

    private void RaiseError(Exception ex)
    {
        App.LogInfo("流式 ASR 错误: " + ex.Message);
        try
        {
            // Exceptions from Error handlers are swallowed so that reporting itself cannot throw.
            Error?.Invoke(ex);
        }
        catch
        {
        }
    }

    private static async Task SendJsonAsync(ClientWebSocket ws, object payload, CancellationToken ct)
    {
        // Serialized to UTF-8 and sent as one text message.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await ws.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, ct);
    }

    private static async Task WaitTaskStartedAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Any other event that arrives before task-started or task-failed is read and discarded.
        while (true)
        {
            using var doc = await ReceiveJsonAsync(ws, ct);
            var header = doc.RootElement.GetProperty("header");
            var evt = header.TryGetProperty("event", out var e) ? e.GetString() ?? "" : "";
            if (evt == "task-started")
            {
                return;
            }
            if (evt == "task-failed")
            {
                var code = header.TryGetProperty("error_code", out var c) ? c.GetString() ?? "" : "";
                var msg = header.TryGetProperty("error_message", out var m) ? m.GetString() ?? "" : "";
                throw new HttpRequestException($"流式 ASR 启动失败 ({code}): {msg}");
            }
        }
    }

    private static async Task<JsonDocument> ReceiveJsonAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Fragments are collected until EndOfMessage, so messages larger than 64 KB still parse
        // whole.
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new HttpRequestException("流式 ASR 连接被服务端关闭");
            }
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        return JsonDocument.Parse(ms.ToArray());
    }
}
