/*
 * Connects page commands to a meeting session. The record-start command creates and starts a
 * MeetingNotesSession, and record-stop stops it and stores the final summary through App.Memory.
 * Session events update the transcript, live draft, summary and error fields. Every change ends in
 * Push, which serializes the whole state as a camelCase record-state JSON message and hands it to
 * the page on the dispatcher thread.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using Torveto.Models;

namespace Torveto.Services.Meeting;

/// <summary>
/// 会议录音的开关和纪要写入。录音、转写、纪要生成都在 <see cref="MeetingNotesSession"/> 里；
/// 这个类只负责「界面指令 → 启停会话 → 结果存进碎片库」，并把状态推给页面。
/// </summary>
public sealed class RecordingHost : IAsyncDisposable
{
   private static readonly JsonSerializerOptions JsonOpts = new()
   {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
   };

   private readonly Action<string> _pushJson;
   private readonly Dispatcher _dispatcher;

   private MeetingNotesSession? _session;
   private DateTimeOffset _startedAt;
   private bool _busy;
   private string _status;
   private int _segments;

   // 已定稿的转录文本。
   private readonly StringBuilder _transcript = new();
   // volatile：_live 在流式的回调线程写、在推送时读
   private volatile string _live = string.Empty;
   private string _summary = string.Empty;
   private string _saved = string.Empty;
   private string _error = string.Empty;

   public RecordingHost(Action<string> pushJson, Dispatcher dispatcher)
   {
      _pushJson = pushJson;
      _dispatcher = dispatcher;
      // The first status shown depends on whether AI is configured.
      _status = App.Config.AiEnabled ? "点下面的按钮开始录音。" : "先到设置里填好 API 地址和 Key。";
   }

   public void HandleCommand(string type)
   {
      switch (type)
      {
         case "record-start":
            // Fire and forget; the page learns the outcome only from the state pushed afterwards.
            _ = StartAsync();
            break;
         case "record-stop":
            _ = StopAsync();
            break;
         default:
            App.LogInfo($"未知的录音指令: {type}");
            break;
      }
   }

   private async Task StartAsync()
   {
      // Ignored while a start or stop is in progress or a session already exists, so repeated
      // clicks create at most one session.
      if (_busy || _session is not null)
         return;
      if (!App.Config.AiEnabled)
      {
         _status = "先到设置里填好 API 地址和 Key。";
         _error = string.Empty;
         Push();
         return;
      }

      _busy = true;
      _error = string.Empty;
      _saved = string.Empty;
      _summary = string.Empty;
      _segments = 0;
      _transcript.Clear();
      _live = string.Empty;
      // Cleared so that the first draft of the new recording is not held back by a gate still set
      // from the previous one.
      _pushGate = 0;
      _status = "正在打开麦克风…";
      Push();

      MeetingNotesSession? session = null;
      try
      {
         var settings = MeetingSettings.From(App.Config, App.DataDir);
         session = new MeetingNotesSession(settings, App.Memory.Ai);

         // 会话回调来自后台线程，Push 里再转到 UI 线程
         session.TranscriptUpdated += OnTranscript;
         session.LiveTranscriptUpdated += OnLiveTranscript;
         session.SummaryUpdated += OnSummary;
         session.Error += OnError;

         // _session is assigned only after a successful start, so a failed start leaves the host
         // ready to try again.
         await session.StartAsync();
         _session = session;
         _startedAt = session.SessionStart;
         _status = "● 录音中，随口说就好。";
      }
      catch (Exception ex)
      {
         _status = $"没能开始录音：{ex.Message}";
         App.LogInfo($"会议录音启动失败：{ex}");
         // Disposal detaches the recorder and recognizer handlers and releases them; the session
         // has already put itself back to Idle in its own catch.
         if (session is not null) await session.DisposeAsync();
      }
      finally
      {
         _busy = false;
         Push();
      }
   }

   private async Task StopAsync()
   {
      var session = _session;
      if (session is null || _busy)
         return;

      _busy = true;
      _status = "正在收尾，把最后一段转写完…";
      Push();

      try
      {
         var summary = await session.StopAsync();
         _session = null;

         // A null item means nothing was stored, and the returned reason, if any, becomes the
         // status.
         var item = App.Memory.IngestMeetingNote(summary, session.SessionStart, out var reason);
         if (item is null)
         {
            _status = reason ?? "这次没有内容可以存";
         }
         else
         {
            _summary = summary.Summary;
            _saved = item.Title;
            _status = $"已存入碎片库：{item.Title}";
         }
         // The note was stored but the summary came back blank, so the panel says that only the
         // transcript was saved.
         if (item is not null && string.IsNullOrWhiteSpace(summary.Summary))
            _summary = "（只保存了完整转录，纪要没能生成）";
      }
      catch (Exception ex)
      {
         _status = $"保存时出了问题：{ex.Message}";
         App.LogInfo($"会议纪要保存失败：{ex}");
      }
      finally
      {
         // Runs whether or not saving succeeded, and clears the draft line so the final display
         // shows only finalized text.
         _live = string.Empty;
         await session.DisposeAsync();
         _session = null;
         _busy = false;
         Push();
      }
   }

   private void OnTranscript(object? sender, TranscriptSegment seg)
   {
      // Locked because sentences arrive on background threads while Push reads the builder.
      lock (_transcript)
      {
         _segments++;
         TranscriptFormatter.Append(_transcript, seg.Text);
      }
      // 新定稿的句子已经出现在 _transcript 里，草稿行就该退场
      _live = string.Empty;
      Push();
   }

   private void OnLiveTranscript(object? sender, string text)
   {
      _live = TranscriptFormatter.Clean(text);
      // 中间结果来得很密，节流后再推给页面
      PushThrottled();
   }

   private int _pushGate;

   private void PushThrottled()
   {
      // Example: three partials arrive within 180 ms. The first flips the gate to 1 and schedules
      // one Push, and the other two see 1 and return. The Push still shows the newest draft,
      // because it reads _live when it runs.
      if (Interlocked.Exchange(ref _pushGate, 1) == 1)
         return;
      _ = Task.Run(async () =>
      {
         await Task.Delay(180);   // 上限约 5.5Hz
         Interlocked.Exchange(ref _pushGate, 0);
         Push();
      });
   }

   private void OnSummary(object? sender, MeetingSummary summary)
   {
      // 会内纪要只给界面面板看；最终纪要在 StopAsync 里处理
      if (!summary.IsFinal) _summary = summary.Summary;
      Push();
   }

   private void OnError(object? sender, Exception ex)
   {
      _error = $"有段音频没转成功：{ex.Message}";
      App.LogInfo($"会议转写错误：{ex.Message}");
      Push();
   }

   private void Push()
   {
      string transcript, live;
      int segments;
      lock (_transcript)
      {
         transcript = _transcript.ToString();
         segments = _segments;
      }
      // Measured from the session's own start time and formatted as minutes and seconds.
      var elapsed = _session is null ? "00:00" : (DateTimeOffset.Now - _startedAt).ToString(@"mm\:ss");
      // Example: transcript "A\n" and draft "B" are displayed as "A\nB"; when either part is
      // empty, the other is shown alone.
      live = _live;
      // 草稿行接在已定稿的转录之后
      var displayed = live.Length == 0 ? transcript
                    : transcript.Length == 0 ? live
                    : transcript.TrimEnd('\n') + "\n" + live;

      // recording is true only in the Recording state, so it reads false while StopAsync is
      // finishing.
      var state = new
      {
         type = "record-state",
         state = new
         {
            recording = _session?.State == RecordingState.Recording,
            busy = _busy,
            status = _status,
            elapsed,
            segments,
            transcript = displayed,
            summary = _summary,
            saved = _saved,
            error = _error,
            startedAt = _startedAt == default ? (string?)null : _startedAt.ToString("o"),
         },
      };
      var payload = JsonSerializer.Serialize(state, JsonOpts);
      // Events arrive on background threads, so the payload is built there and only the callback
      // is marshalled to the UI thread.
      if (_dispatcher.CheckAccess())
         _pushJson(payload);
      else
         _dispatcher.BeginInvoke(() => _pushJson(payload));
   }

   public async ValueTask DisposeAsync()
   {
      // Disposing a live session stops it first, so a running meeting is ended without its notes
      // being stored here.
      if (_session is not null)
      {
         try { await _session.DisposeAsync(); } catch { }
         _session = null;
      }
   }
}
