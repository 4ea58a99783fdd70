/*
 * Presents a series of short-lived streaming recognizer connections as one IStreamingSpeechToText.
 * A background loop replaces the inner connection at a fixed interval. The old connection is asked
 * to finish while a new one starts, and PCM pushed in between is queued and replayed into the new
 * one. Finalized sentences from every connection are compared against the tail of earlier output,
 * so text repeated at a seam is dropped.
 */
using System.Diagnostics;

namespace Torveto.Services.Meeting;

/// <summary>
/// 长会的连续流式转写：每隔一段时间换一条新的流式 ASR 连接。
/// 轮转期间收到的 PCM 先缓冲，新连接接上后补发；
/// 衔接处与上一句末尾重复的字会被去掉。
/// </summary>
public sealed class RotatingStreamingSpeechToText : IStreamingSpeechToText, IAsyncDisposable
{
   private readonly AppConfig _config;
   private readonly string _model;
   private readonly TimeSpan _rotateAfter;

   private IStreamingSpeechToText? _inner;
   private CancellationTokenSource? _cts;
   private Task? _loop;
   /// <summary>
   /// Kept so that StopInnerAsync can wait for a rotation that is still starting or replaying
   /// queued audio.
   /// </summary>
   private Task? _rotation; // 正在进行的那次轮转
   private bool _started;
   private bool _rotating;

   public event Action<string>? PartialText;
   public event Action<TranscriptSegment>? SentenceFinalized;
   public event Action<Exception>? Error;

   // _gate 保护 _inner、_rotating、_pending 和 _lastFinal：
   // Push、轮转和定稿回调分别在不同线程上发生。
   private readonly object _gate = new();
   private readonly Queue<byte[]> _pending = new();
   private string _language = "zh";
   /// <summary>
   /// Holds at most the last 80 characters of emitted text, which is all that TrimOverlap compares
   /// against.
   /// </summary>
   private string _lastFinal = string.Empty;

   public RotatingStreamingSpeechToText(AppConfig config, string model = "", TimeSpan? rotateAfter = null)
   {
      _config = config;
      _model = model;
      // When the caller gives no interval, connections are rotated every three seconds.
      _rotateAfter = rotateAfter ?? TimeSpan.FromSeconds(3);
   }

   public async Task StartAsync(string language, CancellationToken cancellationToken = default)
   {
      // A second call is ignored.
      if (_started) return;
      _language = string.IsNullOrWhiteSpace(language) ? "zh" : language;
      _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      _lastFinal = string.Empty;

      var inner = await CreateAndStartAsync(_cts.Token);
      lock (_gate) _inner = inner;
      _started = true;

      // The loop starts only after the first connection is live, so the first rotation happens one
      // interval later.
      _loop = Task.Run(() => RotateLoopAsync(_cts.Token));
      App.LogInfo($"流式 ASR 轮转已开启：每 {_rotateAfter.TotalSeconds:F1}s 收尾一次");
   }

   private async Task<IStreamingSpeechToText> CreateAndStartAsync(CancellationToken ct)
   {
      var inner = new ApiStreamingSpeechToText(_config, _model);

      // Every connection forwards into this wrapper's events, so subscribers never see which
      // connection produced a result.
      inner.PartialText += text => PartialText?.Invoke(text);
      inner.SentenceFinalized += seg =>
      {
         string added;
         lock (_gate)
         {
            // Example: last output "我们下周开会" and new sentence "开会讨论预算。" give "讨论预算" after the
            // overlap "开会" and the trailing punctuation are removed, and that text is appended to
            // _lastFinal.
            added = TrimOverlap(_lastFinal, seg.Text).Trim();
            added = added.TrimEnd(BoundaryPunctuation).Trim();
            // A sentence that was entirely overlap or punctuation is dropped without raising
            // SentenceFinalized.
            if (string.IsNullOrWhiteSpace(added)) return;

            _lastFinal += added;
            // Example: if appending leaves a 95-character tail, it is cut to its last 80
            // characters.
            if (_lastFinal.Length > 80)
               _lastFinal = _lastFinal[^80..];
         }

         seg.Text = added;
         SentenceFinalized?.Invoke(seg);
      };
      inner.Error += ex => Error?.Invoke(ex);

      try { await inner.StartAsync(_language, ct); }
      catch { await inner.DisposeAsync(); throw; }
      return inner;
   }

   public void Push(byte[] pcm)
   {
      if (!_started || pcm is null || pcm.Length == 0) return;
      lock (_gate)
      {
         if (_inner is null || _rotating)
         {
            // 轮转窗口里先攒着，接上新连接时一并补发，别让话丢在边界上
            if (_pending.Count < 1000) _pending.Enqueue(pcm);
            return;
         }
         _inner.Push(pcm);
      }
   }

   private async Task RotateLoopAsync(CancellationToken ct)
   {
      var since = Stopwatch.StartNew();
      try
      {
         while (!ct.IsCancellationRequested)
         {
            // The stopwatch restarts before RotateAsync, so time spent rotating counts toward the
            // next interval; a rotation longer than the interval makes the next one start
            // immediately.
            var wait = _rotateAfter - since.Elapsed;
            if (wait > TimeSpan.Zero)
               await Task.Delay(wait, ct);
            since.Restart();
            // Stored in _rotation before awaiting, so StopInnerAsync waits on this same task.
            await (_rotation = RotateAsync(ct));
         }
      }
      catch (OperationCanceledException) { /* 正常退出 */ }
      catch (Exception ex) { App.LogInfo($"流式 ASR 轮转失败: {ex.Message}"); }
   }

   private async Task RotateAsync(CancellationToken ct)
   {
      IStreamingSpeechToText? old;
      lock (_gate)
      {
         // Returns at once if a rotation is already running or a stop has set _rotating.
         if (_rotating) return;
         _rotating = true;
         old = _inner;
         // While _inner is null, Push diverts chunks into _pending until the new connection is
         // installed.
         _inner = null;
      }

      try
      {
         // 旧连接开始收尾的同时就起新连接，收尾结果稍后再等。
         var stopTask = old is null ? Task.CompletedTask : old.StopAsync(CancellationToken.None);

         if (ct.IsCancellationRequested) return;

         var fresh = await CreateAndStartAsync(ct);

         lock (_gate)
         {
            _inner = fresh;
            // Replayed under _gate, so a concurrent Push waits and its chunk lands after the
            // queued ones, which keeps the audio in order.
            foreach (var b in _pending.ToArray()) fresh.Push(b);
            _pending.Clear();
            _rotating = false;
         }

         // Old and new connections run at the same time here, so the old one's last sentences can
         // arrive around the new one's first results.
         try { await stopTask; } catch (Exception ex) { App.LogInfo($"流式 ASR 轮转收尾失败: {ex.Message}"); }
      }
      catch (Exception ex)
      {
         Error?.Invoke(ex);
      }
      finally
      {
         lock (_gate)
         {
            // If starting the new connection failed, _rotating is cleared so the next round can
            // try again; Push keeps buffering meanwhile because _inner is null.
            if (_inner is null) _rotating = false;
         }
      }
   }

   /// <summary>
   /// 衔接处把与上一句末尾重复的部分（最多 6 个字）砍掉，只留新的那部分。
   /// </summary>
   private static string TrimOverlap(string previous, string next)
   {
      if (string.IsNullOrEmpty(previous) || string.IsNullOrEmpty(next)) return next ?? string.Empty;

      var prev = previous.TrimEnd(BoundaryPunctuation);
      var cur = next.TrimStart(BoundaryPunctuation);
      if (prev.Length == 0 || cur.Length == 0) return next;

      // Tries the longest overlap first, from up to six characters down to one, so the largest
      // repeated tail is removed.
      var max = Math.Min(6, Math.Min(prev.Length, cur.Length));
      for (var take = max; take >= 1; take--)
      {
         if (prev.EndsWith(cur[..take], StringComparison.Ordinal))
            return cur[take..].TrimStart();
      }
      // When nothing overlaps, next is returned unchanged, including any leading punctuation.
      return next;
   }

   public async Task StopAsync(CancellationToken cancellationToken = default)
   {
      // 先收尾当前连接（发 finish-task、等最后一句），再取消轮转：
      // 内层连接的 token 链在 _cts 上，先取消会直接断开，最后一句和排队的音频就丢了。
      await StopInnerAsync();
      _cts?.Cancel();
      if (_loop is not null)
      {
         try { await _loop; } catch { }
         _loop = null;
      }
      // 停止时恰好在轮转中新起的连接也要收掉。
      await StopInnerAsync();
   }

   private async Task StopInnerAsync()
   {
      // 正赶上轮转：等新连接接上、攒着的音频补发过去，再收尾它
      if (_rotation is { } rotation) await rotation;
      IStreamingSpeechToText? inner;
      lock (_gate)
      {
         inner = _inner;
         _inner = null;
         // Blocks any further rotation, and any Push that arrives later goes to _pending instead
         // of a connection.
         _rotating = true; // 不再轮转出新连接
         _pending.Clear();
      }

      if (inner is not null)
      {
         try { await inner.StopAsync(CancellationToken.None); }
         catch (Exception ex) { App.LogInfo($"流式 ASR 停止失败: {ex.Message}"); }
      }
   }

   // 衔接比对时忽略的标点和空格
   private static readonly char[] BoundaryPunctuation =
      ['。', '！', '？', '；', '，', '、', '.', '!', '?', ';', ',', ' '];

   public async ValueTask DisposeAsync()
   {
      // Disposal is a full stop, so the current connection still finishes its last sentence first.
      await StopAsync(CancellationToken.None);
      _cts?.Dispose();
      _cts = null;
   }
}
