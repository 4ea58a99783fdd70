/*
 * Runs one meeting recording and turns its audio into transcript sentences in one of two ways. The
 * first is a live streaming recognizer fed with raw PCM. When that recognizer is absent or fails,
 * each finished audio segment is queued and transcribed with retries on a background loop.
 * Sentences from either path go into one shared list that FullTranscript joins, raise
 * TranscriptUpdated, and every few sentences start a background summary that builds on the
 * previous one. StartAsync must come before StopAsync, and StopAsync drains the queue, waits for
 * the loop and produces a final summary before the state returns to Idle.
 */
using System.Diagnostics;

namespace Torveto.Services.Meeting;

public class MeetingNotesSession : IAsyncDisposable
{
   private readonly MeetingSettings _settings;
   private readonly IAudioRecorder _recorder;
   private readonly ISpeechToTextService _stt;
   private readonly IMeetingSummarizer _summarizer;
   /// <summary>
   /// Null means there is no live transcription, so the session relies only on segment
   /// transcription.
   /// </summary>
   private readonly IStreamingSpeechToText? _streaming;

   // 整段转写失败后，下一轮重试前歇多久。
   private static readonly TimeSpan RoundPause = TimeSpan.FromSeconds(15);

   // 整段转写最多尝试的轮数。
   const int SegmentRounds = 3;
   /// <summary>
   /// Written by StartAsync, StopAsync and the streaming error callback, and read on recorder and
   /// recognizer threads, so volatile keeps each thread seeing the latest value.
   /// </summary>
   private volatile bool _streamingActive;
   /// <summary>
   /// Incremented with Interlocked because partial results arrive on the recognizer's thread; only
   /// the first three are logged.
   /// </summary>
   private int _partialLogged; // 前几条流式中间结果落进日志，验证通路
   private readonly object _summaryGate = new();
   /// <summary>
   /// Guarded by _summaryGate; counts the sentences added since the last in-meeting summary was
   /// scheduled.
   /// </summary>
   private int _segmentsSinceLastSummary;

   // ====== 转录互斥 ＋ 会内纪要 ======
   //
   // 流式 ASR 回调在别的线程触发，会与分段转写、纪要生成变成并发。
   // _transcribeLock：转录之间串行，别挤一起打 API；
   // _summarizeLock：纪要之间串行，别两份同时写 _lastSummary。
   private readonly List<TranscriptSegment> _transcriptSegments = new();
   private readonly SemaphoreSlim _transcribeLock = new(1, 1);
   private readonly SemaphoreSlim _summarizeLock = new(1, 1);
   /// <summary>
   /// Filled by EnqueueAudio and drained by ProcessingLoopAsync, both under _queueLock, which is
   /// also the Monitor used for wait and pulse.
   /// </summary>
   private readonly Queue<AudioSegment> _audioQueue = new();
   private readonly object _queueLock = new();

   private CancellationTokenSource? _cts;
   private Task? _processingTask;
   /// <summary>
   /// Written only inside GenerateSummaryAsync while _summarizeLock is held; each new summary is
   /// built on top of this one.
   /// </summary>
   private MeetingSummary? _lastSummary;

   public DateTimeOffset SessionStart { get; private set; }
   public RecordingState State { get; private set; }

   public event EventHandler<TranscriptSegment>? TranscriptUpdated;
   public event EventHandler<MeetingSummary>? SummaryUpdated;
   public event EventHandler<Exception>? Error;
   /// <summary>
   /// 流式中间结果（实时字幕）。已定稿的句子走 TranscriptUpdated。
   /// </summary>
   public event EventHandler<string>? LiveTranscriptUpdated;
   /// <summary>
   /// 整段会议转录，由已定稿的各句拼接而成。
   /// </summary>
   public string FullTranscript
   {
      get
      {
         lock (_transcriptSegments)
         {
            // Takes the same lock that both transcription paths take when adding, so the join
            // never sees the list while it is changing.
            return TranscriptFormatter.Join(_transcriptSegments.Select(t => t.Text));
         }
      }
   }

   /// <summary>会话内最近一次生成的会议纪要（可能为空）。</summary>
   public MeetingSummary? LatestSummary => _lastSummary;

   /// <summary>
   /// The live recognizer is created only when AI is enabled; otherwise only segment transcription
   /// runs.
   /// </summary>
   public MeetingNotesSession(MeetingSettings settings, AiService ai, ISpeechToTextService? stt = null)
      : this(settings,
             new NAudioRecorder(settings),
             stt ?? new ApiSpeechToTextService(ai.Config, settings.SttModel),
             new MeetingSummarizer(ai),
             ai.Enabled
                ? new RotatingStreamingSpeechToText(ai.Config, settings.SttModel)
                : null)
   {
   }

   /// <summary>依赖注入构造，方便测试里替换假的录音/ASR/整理器。</summary>
   public MeetingNotesSession(MeetingSettings settings,
                              IAudioRecorder recorder,
                              ISpeechToTextService speechToText,
                              IMeetingSummarizer summarizer,
                              IStreamingSpeechToText? streaming = null)
   {
      _settings = settings;
      _recorder = recorder;
      _stt = speechToText;
      _summarizer = summarizer;
      _streaming = streaming;

      // Handlers are attached once here and detached in DisposeAsync, so they stay attached for
      // the whole life of the object.
      _recorder.SegmentReady += OnSegmentReady;
      _recorder.RecordingError += (_, ex) => Error?.Invoke(this, ex);

      if (_streaming is not null)
      {
         _streaming.PartialText += OnStreamingPartial;
         _streaming.SentenceFinalized += OnStreamingSentence;
         _streaming.Error += OnStreamingError;
      }
   }

   public async Task StartAsync(CancellationToken cancellationToken = default)
   {
      // A session can be started again only after it has returned to Idle, either through
      // StopAsync or through a failed start.
      if (State != RecordingState.Idle)
         throw new InvalidOperationException("会话已在运行中");

      SessionStart = DateTimeOffset.Now;
      // Linked so that both the caller's token and the cancel in StopAsync stop the processing
      // loop and the streaming recognizer.
      _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      State = RecordingState.Recording;
      // The loop starts before any audio arrives, so segments queued from the first moment are
      // picked up.
      _processingTask = Task.Run(() => ProcessingLoopAsync(_cts.Token), _cts.Token);

      // Live transcription needs both a recognizer and a recorder that exposes raw PCM; without
      // either, only the segment path runs.
      if (_streaming is not null && _recorder is IStreamingAudioSource pcmSource)
      {
         // 流式 ASR 启动失败（Key 缺失 / WebSocket 不通）就回退到分段转写：
         // 录音链路完全不受影响，无非是退回老办法。
         try
         {
            await _streaming.StartAsync(_settings.Language, _cts.Token);
            pcmSource.PcmChunkReady += OnPcmChunk;
            // Set only after the recognizer has started, so OnSegmentReady drops whole segments
            // only while live sentences are actually arriving.
            _streamingActive = true;
            App.LogInfo("实时转写已开启（流式 ASR）");
         }
         catch (Exception ex)
         {
            _streamingActive = false;
            App.LogInfo($"实时转写启动失败，回退分段转写: {ex.Message}");
         }
      }

      try
      {
         // If the microphone cannot open, the catch below undoes the streaming start and the
         // processing loop before rethrowing.
         await _recorder.StartAsync(_cts.Token);
      }
      catch
      {
         // 麦没打开（被占用/被拔）但已开启了流式转写，不把它丢在那儿吃 Token。
         if (_streamingActive)
         {
            _streamingActive = false;
            if (_recorder is IStreamingAudioSource r) r.PcmChunkReady -= OnPcmChunk;
            try { await _streaming!.StopAsync(CancellationToken.None); } catch { }
         }
         // 处理循环也收掉，会话回到空闲，可以重试
         _cts.Cancel();
         State = RecordingState.Idle;
         throw;
      }
   }

   public async Task<MeetingSummary> StopAsync()
   {
      if (State == RecordingState.Idle)
         throw new InvalidOperationException("会话未在运行");

      // Stopping is neither Idle nor Recording, so a second StartAsync is refused and hosts that
      // check for Recording already show the session as stopped.
      State = RecordingState.Stopping;

      // With live transcription the recorder's final segment is thrown away, because that audio
      // already reached the recognizer as PCM.
      if (_streamingActive)
      {
         // 先摘 PCM 回调，再收尾流式转写。
         if (_recorder is IStreamingAudioSource r) r.PcmChunkReady -= OnPcmChunk;
         try { await _streaming!.StopAsync(CancellationToken.None); } catch (Exception ex) { App.LogInfo($"流式转写收尾失败: {ex.Message}"); }
         _streamingActive = false;
         try { await _recorder.StopAsync(); } catch { }
      }
      else
      {
         // In segment mode the recorder's last, shorter segment is queued so the loop transcribes
         // it before it exits.
         var final = await _recorder.StopAsync();
         if (final is not null) EnqueueAudio(final);
      }

      // The loop checks for cancellation only once the queue is empty, so awaiting it here waits
      // until every queued segment has been transcribed.
      _cts?.Cancel();
      if (_processingTask is not null)
      {
         try { await _processingTask; }
         catch (OperationCanceledException) { /* expected */ }
      }

      // Uses no token, so the cancel issued above cannot cut the final summary short; the state
      // becomes Idle only after this summary is done.
      var summary = await GenerateSummaryAsync(isFinal: true, CancellationToken.None);
      State = RecordingState.Idle;
      return summary;
   }

   private void OnSegmentReady(object? sender, AudioSegment segment)
   {
      // 流式开启时整段识别已经没人用了 —— 整段走 STT 只是白耗流量。
      if (_streamingActive) return;
      // Runs on the recorder's thread and only enqueues the segment; the transcription itself
      // happens on the processing loop.
      EnqueueAudio(segment);
   }

   // ====== 流式 ASR 回调 ======

   private void OnPcmChunk(byte[] pcm)
   {
      // Checked again because a PCM callback may already be running when the flag is cleared and
      // the handler removed.
      if (!_streamingActive) return;
      try { _streaming?.Push(pcm); }
      catch (Exception ex) { App.LogInfo($"流式 PCM 投递失败: {ex.Message}"); }
   }

   private void OnStreamingPartial(string text)
   {
      // Example: the fourth and later partials push the counter past 3, so they are forwarded to
      // listeners but not logged.
      if (Interlocked.Increment(ref _partialLogged) <= 3 && !string.IsNullOrEmpty(text))
         App.LogInfo($"流式中间结果: {text}");
      LiveTranscriptUpdated?.Invoke(this, text);
   }

   private void OnStreamingSentence(TranscriptSegment segment)
   {
      // Cleaned first; a sentence that is blank after cleaning is neither stored nor announced.
      segment.Text = TranscriptFormatter.Clean(segment.Text);
      if (string.IsNullOrWhiteSpace(segment.Text)) return;

      lock (_transcriptSegments) _transcriptSegments.Add(segment);
      App.LogInfo($"流式定稿: {segment.Text}");
      TranscriptUpdated?.Invoke(this, segment);
      MaybeSummarize();
   }

   private void OnStreamingError(Exception ex)
   {
      App.LogInfo($"流式转写中断: {ex.Message}");
      // Clearing the flag and detaching the PCM handler stops feeding the failed recognizer;
      // segments that finish after this go through OnSegmentReady into the queue.
      _streamingActive = false;
      if (_recorder is IStreamingAudioSource r) r.PcmChunkReady -= OnPcmChunk;
      Error?.Invoke(this, ex);
   }

   /// <summary>每凑够 N 段触发一次纪要生成（增量用之前纪要）。发后即忘，不阻塞录音与转写。</summary>
   private void MaybeSummarize()
   {
      lock (_summaryGate)
      {
         // Example: with SummarizeEverySegments = 5, the fifth sentence brings the count to 5,
         // resets it to 0 and schedules a summary; a setting of 1 or less schedules one after
         // every sentence.
         _segmentsSinceLastSummary++;
         if (_segmentsSinceLastSummary < _settings.SummarizeEverySegments) return;
         _segmentsSinceLastSummary = 0;
      }

      // Overlapping runs wait on _summarizeLock, and any failure is reported through Error instead
      // of being thrown.
      _ = Task.Run(async () =>
      {
         try { await GenerateSummaryAsync(isFinal: false, CancellationToken.None); }
         catch (Exception ex) { Error?.Invoke(this, ex); }
      });
   }

   private void EnqueueAudio(AudioSegment segment)
   {
      lock (_queueLock)
      {
         _audioQueue.Enqueue(segment);
         // Wakes ProcessingLoopAsync if it is inside Monitor.Wait, instead of leaving it to the
         // 500 ms timeout.
         Monitor.Pulse(_queueLock);
      }
   }

   private async Task ProcessingLoopAsync(CancellationToken ct)
   {
      while (true)
      {
         AudioSegment? segment;
         lock (_queueLock)
         {
            while (_audioQueue.Count == 0)
            {
               // 队列清空后才看取消：停止前入队的最后一段仍会转写完。
               if (ct.IsCancellationRequested) return;
               // The timeout lets the loop notice cancellation within about half a second, even
               // when nothing pulses the lock.
               Monitor.Wait(_queueLock, millisecondsTimeout: 500);
            }
            segment = _audioQueue.Dequeue();
         }

         // Passed CancellationToken.None, so stopping the session does not abort a segment that is
         // already being transcribed or is in its retry pauses.
         var t = await TranscribeSegmentAsync(segment, CancellationToken.None);

         if (t is not null && !string.IsNullOrWhiteSpace(t.Text))
         {
            lock (_transcriptSegments) _transcriptSegments.Add(t);
            TranscriptUpdated?.Invoke(this, t);
            MaybeSummarize();
         }
      }
   }

   // ====== 分段转写（失败就整段重试）======
   //
   // 网络类失败按轮重试，每轮之间歇一会儿，等限流退下去、连接恢复。

   private async Task<TranscriptSegment?> TranscribeSegmentAsync(AudioSegment segment, CancellationToken ct)
   {
      // Allows only one transcription request at a time, even while a single segment is sitting in
      // its retry pauses.
      await _transcribeLock.WaitAsync(ct);
      try
      {
         Exception? lastEx = null;
         // With 3 rounds and a 15 s pause, a segment that keeps failing with network errors costs
         // three requests and 30 s of waiting before it is given up.
         for (var round = 0; round < SegmentRounds; round++)
         {
            if (round > 0)
            {
               App.LogInfo($"段 #{segment.SegmentIndex} 整段重试 第 {round + 1}/{SegmentRounds} 轮，歇 {RoundPause.TotalSeconds:F0}s");
               await Task.Delay(RoundPause, ct);
            }
            try
            {
               var sw = Stopwatch.StartNew();
               var text = await _stt.TranscribeAsync(segment.WavBytes, _settings.Language, ct);
               sw.Stop();
               return new TranscriptSegment
               {
                  SegmentIndex = segment.SegmentIndex,
                  StartTime = segment.StartTime,
                  DurationSeconds = segment.DurationSeconds,
                  Text = text,
                  TranscriptionLatencyMs = sw.ElapsedMilliseconds
               };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
               // Only a cancellation of the caller's token propagates; any other
               // OperationCanceledException, such as a request timeout, falls through to the retry
               // case below.
               throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) // 请求超时也算网络类失败
            {
               // Kept so the final error report carries the last failure, and the loop goes on to
               // the next round.
               lastEx = ex;
               App.LogInfo($"段 #{segment.SegmentIndex} 转写暂时失败: {ex.Message}");
            }
            catch (Exception ex)
            {
               // 非网络类错误（参数/鉴权）重试也没用，直接放弃。
               lastEx = ex;
               break;
            }
         }
         if (lastEx is not null)
         {
            App.LogInfo($"段 #{segment.SegmentIndex} 转写彻底失败，已放弃（音频留在 stt-failures\\）");
            Error?.Invoke(this, lastEx);
         }
         // Null tells ProcessingLoopAsync to skip this segment; any failure has already been
         // reported through Error.
         return null;
      }
      finally
      {
         _transcribeLock.Release();
      }
   }

   private async Task<MeetingSummary> GenerateSummaryAsync(bool isFinal, CancellationToken ct)
   {
      await _summarizeLock.WaitAsync(ct);
      try
      {
        // The whole joined transcript is sent every time, and the previous summary gives the
        // summarizer its starting point.
        var text = FullTranscript;

        // When nothing has been transcribed yet, the previous summary or an empty one is returned
        // without calling the summarizer or raising SummaryUpdated.
        if (string.IsNullOrWhiteSpace(text))
           return _lastSummary ?? new MeetingSummary { IsFinal = isFinal, FullTranscript = text };

        var summary = await _summarizer.SummarizeAsync(text, _lastSummary?.Summary, ct);
        var processedSegments = 0;
        lock (_transcriptSegments) processedSegments = _transcriptSegments.Count;

        var next = new MeetingSummary
        {
           GeneratedAt = DateTimeOffset.Now,
           ProcessedSegments = processedSegments,
           FullTranscript = text,
           Summary = summary,
           IsFinal = isFinal
        };
        // Stored before the event fires, so handlers that read LatestSummary see the new summary.
        _lastSummary = next;
        SummaryUpdated?.Invoke(this, next);
        return next;
      }
      finally
      {
        _summarizeLock.Release();
      }
   }

   public async ValueTask DisposeAsync()
   {
      // A running session is ended first, so disposal also waits for queued segments and the final
      // summary.
      if (State != RecordingState.Idle)
      {
         try { await StopAsync(); } catch { /* best effort */ }
      }
      _recorder.SegmentReady -= OnSegmentReady;
      _recorder.Dispose();
      if (_streaming is not null)
      {
         _streaming.PartialText -= OnStreamingPartial;
         _streaming.SentenceFinalized -= OnStreamingSentence;
         _streaming.Error -= OnStreamingError;
         try { await _streaming.DisposeAsync(); } catch { }
      }
      (_stt as IDisposable)?.Dispose();
      _cts?.Dispose();
      _transcribeLock.Dispose();
      _summarizeLock.Dispose();
   }
}
