using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Torveto.Data;
using Torveto.Models;
using ChatMessage = Torveto.Services.AiService.ChatMessage;

namespace Torveto.Services.Reminder;

/// <summary>
/// 待办提醒体系。
///
/// 设计要点（对应用户对「必须早早的提醒、别老是漏」的反馈）：
/// <list type="number">
///   <item>提醒**不再每分钟整体扫一次让 AI 挑**。每条新待办在产生时，
///         由 AI 给出它自己的下一次提醒时间 → 存到 <c>reminder_state</c> 表。</item>
///   <item>之后子线程只需要每分钟看一眼表里**到点了没有**（纯 SQL，免费），
///         到了才叫主线程弹提醒，再让 AI 判断要不要继续、间隔多久。</item>
///   <item>AI 从提醒文字自己推断提醒次数和间隔 —— 用户可以明确地说
///         「提前十分钟」「十分钟一次，做了为止」「十分钟一次，一共六次」，
///         说不说都由 AI 负责，本服务只按它的判断执行。</item>
///   <item>AI 不可用时照样按规则兜底：宁可多提醒，不可漏掉。</item>
/// </list>
/// 线程约定：本服务在线程池里跑，只碰数据库；UI 工作一律经
/// <see cref="Due"/> 事件交给主线程处理。
/// </summary>
public sealed class ReminderService : IDisposable
{
    private readonly MemoryService _memory;
    /// <summary>
    /// Guards only the replacement of _timer in Restart and Dispose, so a reconfigure and a dispose
    /// cannot race on the same timer.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Binary semaphore that serialises rounds: Kick skips its tick when a round is running, while
    /// TickNowAsync and TickSoon wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private System.Threading.Timer? _timer;

    /// <summary>
    /// When false, Restart leaves no timer and TickSoon returns early; TickNowAsync does not check
    /// it and still runs a round.
    /// </summary>
    public bool Enabled { get; private set; } = true;

    /// <summary>AI 不可用时的兜底间隔（分钟）。</summary>
    public int FallbackIntervalMinutes { get; private set; } = 30;

    /// <summary>本批提醒弹出的时间（UTC）。评分面板靠它算「用户做成了几条」，两者必须是同一个基准。</summary>
    public DateTime? LastFiredUtc { get; private set; }

    /// <summary>到点的一批提醒。事件在子线程触发，订阅方负责切回主线程。</summary>
    public event Action<IReadOnlyList<ReminderGroup>>? Due;

    public ReminderService(MemoryService memory)
    {
        _memory = memory;
    }

    public void Configure(bool enabled, int fallbackMinutes = 30)
    {
        Enabled = enabled;
        // Out-of-range values are pulled into 5..1440, e.g. 2 becomes 5 and 3000 becomes 1440.
        FallbackIntervalMinutes = Math.Clamp(fallbackMinutes, 5, 1440);
        // Rebuilding the timer is what makes a change to Enabled take effect.
        Restart();
        App.LogInfo($"提醒服务：{(Enabled ? "已开启" : "已关闭")}（提前量与次数由 AI 判断，兜底 {FallbackIntervalMinutes} 分钟）");
    }

    public void Start() => Restart();

    private void Restart()
    {
        lock (_gate)
        {
            // The old timer is disposed before a new one is made, so two timers never fire Kick
            // side by side.
            _timer?.Dispose();
            _timer = null;
            if (!Enabled) return;
            // 启动 20 秒后先跑一轮（补上离线期间到点的提醒），之后每分钟看一眼表。
            _timer = new System.Threading.Timer(_ => Kick(),
                null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1));
        }
    }

    private void Kick()
    {
        // Zero-timeout try: a tick that finds a round still running is dropped, not queued; the
        // next minute's tick tries again. The gate taken here is released in the task's finally
        // block.
        if (!_runGate.Wait(0)) return;
        _ = Task.Run(async () =>
        {
            try { await RunOnceAsync().ConfigureAwait(false); }
            catch (Exception ex) { App.LogInfo("提醒调度失败: " + ex.Message); }
            finally { _runGate.Release(); }
        });
    }

    /// <summary>立刻跑一轮提醒调度，等上一轮跑完再开始。</summary>
    public async Task TickNowAsync()
    {
        // Unlike Kick, this waits for a running round to finish instead of skipping.
        await _runGate.WaitAsync().ConfigureAwait(false);
        try { await RunOnceAsync().ConfigureAwait(false); }
        finally { _runGate.Release(); }
    }

    /// <summary>识图入库等触发点用：立刻把本轮提醒跑完（含给新待办 AI 排期），但不挡住主线程。</summary>
    public void TickSoon(int delayMs = 1500)
    {
        if (!Enabled) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The delay comes before taking the gate, so the wait does not hold up other
                // rounds.
                await Task.Delay(delayMs).ConfigureAwait(false);
                await _runGate.WaitAsync().ConfigureAwait(false);
                try { await RunOnceAsync().ConfigureAwait(false); }
                finally { _runGate.Release(); }
            }
            catch (Exception ex) { App.LogInfo("提醒排期失败: " + ex.Message); }
        });
    }

    /// <summary>
    /// 一轮调度：
    /// ① 给**没排过**的新待办让 AI 定第一次提醒时间；
    /// ② 把**到点**的挑出来，弹一次 `Due`，再让 AI 判断每条「继续提醒 / 结束」和下次间隔。
    /// </summary>
    private async Task RunOnceAsync()
    {
        // Without a scoped user there is nothing to read, so the round ends without touching the
        // table.
        if (string.IsNullOrEmpty(_memory.Repo.ScopeUserId)) return;
        var todos = _memory.Repo.OpenTodos();
        if (todos.Count == 0) return;
        var states = LoadStates();
        var now = DateTime.UtcNow;

        // An item is fresh only when it has no row at all; a snoozed item already has a row
        // (Snooze inserts one), so it is not planned again.
        var fresh = todos.Where(i => !states.ContainsKey(i.Id)).ToList();
        if (fresh.Count > 0)
        {
            var plans = await PlanAsync(fresh, now).ConfigureAwait(false);
            SavePlans(plans, now);
            // Reloading makes the rows just saved visible to the due filter, so a plan whose first
            // time is now (firstIn 0, or the fallback plan) fires in this same round.
            states = LoadStates();
        }

        var due = todos.Where(item =>
        {
            if (!states.TryGetValue(item.Id, out var s)) return false;
            // Dropped or completed rows keep their done_at and are skipped for good.
            if (s.DoneAt is not null) return false;
            // 手动 +10 分或续提后顺延的那段时间也算暂停
            if (s.SnoozedUntil is { } snoozed && snoozed > now) return false;
            return s.NextAt is { } next && next <= now;
        }).ToList();
        if (due.Count == 0) return;

        // Set before Due is raised, so subscribers read the time of this batch.
        LastFiredUtc = now;
        // The count is bumped before Due and JudgeAsync, so JudgeAsync's reload sees it; on a
        // first firing the count goes from 0 to 1.
        MarkReminded(due.Select(i => i.Id));
        App.LogInfo($"提醒：{due.Count} 条待办到点");
        // The groups are built from states loaded before MarkReminded, so their RemindedCount is
        // the value before this firing. Handlers run on this pool thread, and JudgeAsync waits
        // until they return.
        Due?.Invoke(MakeGroups(due, states));

        await JudgeAsync(due).ConfigureAwait(false);
    }

    /// <summary>
    /// 让 AI 看着新待办的标题和待办文字，判断：它具体该几点几分做，
    /// 以及从现在起再过几分钟后当作到点、该提醒几次、间隔多久。
    /// 这些判断分两件事：<c>event_at</c> 是**事件本身几点**（用来算提前量），
    /// <c>first_in_minutes</c> 是**提醒距现在还有多久**（在此之上再提前 0.5 分钟起算，
    /// 因为判断本身要花时间，缩得太实就说不准落在第几秒了）。
    /// </summary>
    private async Task<Dictionary<string, Plan>> PlanAsync(List<Item> items, DateTime now)
    {
        var result = new Dictionary<string, Plan>(StringComparer.Ordinal);
        // Only the first ten fresh items go into the prompt; the loop below also takes ten, so the
        // rest stay without a row and are planned in later rounds.
        var listing = items.Take(10).Select(item =>
            $"- id={item.Id} | 标题：{Trim(item.Title, 40)} | 待办：{Trim(item.Todo ?? "", 80)} | 日期：{(string.IsNullOrWhiteSpace(item.EventDate) ? "未写" : item.EventDate)}").ToList();
        var prompt =
            $"你是「拾遗」的提醒管家。现在是 {now.ToLocalTime():yyyy-MM-dd HH:mm}（{WeekdayCn(now.ToLocalTime())}）。\n" +
            "下面每条待办都还没排过提醒。请为每条判断：这件事**具体几点几分要去做**，以及提醒几次。\n" +
            "只返回 JSON 数组，不要任何解释：\n" +
            "[{\"id\":\"原样返回的id\",\"event_at\":\"yyyy-MM-dd HH:mm\",\"mode\":\"once|repeat\",\"interval_minutes\":整数,\"first_in_minutes\":整数,\"reason\":\"不超过15字\"}]\n" +
            "怎么填：\n" +
            "1) event_at：这件事**该做的时间**。把「明天下午三点」换算成具体日期时间（24 小时制）；\n" +
            "   只有日期没写时刻，按当天上午 9:00；完全说不清就填空字符串。\n" +
            "2) first_in_minutes：距离现在多少分钟后提醒。\n" +
            "   · **铁律：提醒时间绝不能晚于 event_at**。宁早勿晚，晚一秒都不行。\n" +
            "   · 有 event_at 的：一般提前 **30 秒到 1 分钟**（first_in_minutes 就取到 event_at 前 1 分钟）；\n" +
            "     需要出门、赶路的（赴约、乘车、面试）可以提前 10~30 分钟。\n" +
            "   · 没有 event_at 的小事（买东西、喝水）：30~60 分钟后提醒。\n" +
            "   · 用户明确说「现在 / 马上」：1~5 分钟。\n" +
            "3) 需要反复催的事（持续任务、习惯）→ mode=repeat，interval_minutes 取 30~240；一次性的事 → mode=once。\n\n" +
            string.Join("\n", listing);

        // Null here means the AI is disabled, timed out or gave no array, and every item takes the
        // fallback branch.
        var judged = await AskAsync(prompt, isArray: true).ConfigureAwait(false);
        foreach (var item in items.Take(10))
        {
            // An id with no match yields a default JsonElement whose ValueKind is Undefined, which
            // the check below treats as no answer.
            var hit = judged is { } arr
                ? arr.EnumerateArray()
                    .FirstOrDefault(e => e.ValueKind == JsonValueKind.Object
                        && e.TryGetProperty("id", out var id) && id.GetString() == item.Id)
                : default;
            if (judged is not null && hit.ValueKind == JsonValueKind.Object)
            {
                // Any value other than "repeat", including a missing one, is stored as "once".
                var mode = ReadString(hit, "mode") == "repeat" ? "repeat" : "once";
                var interval = Math.Clamp(ReadInt(hit, "interval_minutes", FallbackIntervalMinutes), 5, 1440);
                // Missing first_in_minutes defaults to 30; negatives become 0 and anything over a
                // day becomes 1440.
                var firstIn = Math.Clamp(ReadInt(hit, "first_in_minutes", 30), 0, 1440);
                var eventAt = ParseLocalTime(ReadString(hit, "event_at"));
                var nowLocal = now.ToLocalTime();
                if (eventAt is { } at)
                {
                    // **兜底**：不全信模型给的提前量。
                    // 首次提醒**绝不能晚于**事件时间，否则用户等着开会，提醒却迟迟不来。
                    // 提前 30 秒起算，是因为判断本身要几秒钟 —— 落在事件**前一会儿**是稳定的。
                    var minutesUntil = (at - nowLocal).TotalMinutes - 0.5;
                    if (minutesUntil <= 0)
                        firstIn = 0;                                  // 来不及了，立刻提醒
                    else if (firstIn > minutesUntil)
                        firstIn = (int)Math.Floor(minutesUntil);      // 往早了压，绝不往晚了退
                }
                else if ((item.Todo + " " + item.Title) is { } todoText && (todoText.Contains("现在") || todoText.Contains("马上") || todoText.Contains("立刻")))
                {
                    // 用户就是说「现在去 / 马上」，却没有可算的事件时间 —— 给短窗口。
                    firstIn = Math.Min(firstIn, 5);
                }
                // now is UTC, so FirstAt is stored as a UTC instant.
                result[item.Id] = new Plan(mode, interval, now.AddMinutes(firstIn), ReadString(hit, "reason"));
                App.LogInfo($"AI 排期：{Trim(item.Todo ?? item.Title, 24)} → {mode}，{firstIn} 分钟后提醒"
                            + $"（{ReadString(hit, "reason")}）" + (eventAt is { } e ? $"，事件时间 {e:MM-dd HH:mm}" : ""));
            }
            else
            {
                // AI 没给出排期（没开 / 超时）→ 兜底：先提醒一次，后续由 AI 判断再决定。
                result[item.Id] = new Plan("once", FallbackIntervalMinutes, now, "AI 未排期，先提醒一次");
            }
        }
        return result;
    }

    /// <summary>刚弹过的提醒：让 AI 逐条判断下一步 —— 继续催还是结束。</summary>
    private async Task JudgeAsync(List<Item> due)
    {
        // Reloaded after MarkReminded, so the counts shown to the AI include the firing that just
        // happened.
        var states = LoadStates();
        var now = DateTime.UtcNow;
        var listing = due.Select(item =>
        {
            var s = states.TryGetValue(item.Id, out var st) ? st : null;
            // An item with no row is reported as reminded once.
            var count = s?.RemindedCount ?? 1;
            return $"- id={item.Id} | 待办：{Trim(item.Todo ?? item.Title, 80)} | 日期：{(string.IsNullOrWhiteSpace(item.EventDate) ? "未写" : item.EventDate)} | 已提醒：{count} 次";
        }).ToList();

        var prompt =
            $"你是「拾遗」的提醒管家。现在是 {now.ToLocalTime():yyyy-MM-dd HH:mm}（{WeekdayCn(now.ToLocalTime())}）。\n" +
            "下面这些待办刚刚提醒过用户。请逐条判断：还要继续提醒吗？\n" +
            "只返回 JSON 数组，不要任何解释：\n" +
            "[{\"id\":\"原样返回的id\",\"action\":\"keep|drop\",\"next_in_minutes\":整数,\"reason\":\"不超过15字\"}]\n" +
            "判断顺序（从上往下，命中就停）：\n" +
            "1) 这件事的时间点已经过去、而且过了就没意义了（会议开完了、缴费截止了、班车走了）→ drop。\n" +
            "2) 已经提醒 3 次及以上，用户始终没有处理 → drop（不再无限骚扰）。\n" +
            "3) 其它情况**一律 keep** —— 尤其是「用户还没做、事情还没过期」的，绝不能因为它是小事就 drop。\n" +
            "keep 时给出下次间隔 next_in_minutes（15~240）；离该做的时间越近就越短（比如 15~30），越远就越长。\n\n" +
            string.Join("\n", listing);

        var judged = await AskAsync(prompt, isArray: true).ConfigureAwait(false);
        var dropped = new List<string>();
        foreach (var item in due)
        {
            var hit = judged is { } arr
                ? arr.EnumerateArray().FirstOrDefault(e => e.ValueKind == JsonValueKind.Object
                    && e.TryGetProperty("id", out var id) && id.GetString() == item.Id)
                : default;
            var count = states.TryGetValue(item.Id, out var st) ? st.RemindedCount : 1;

            // The AI is asked for 15..240 minutes, but only 5..1440 is enforced here; SetNext also
            // clears any snooze so the new time is what counts.
            if (judged is not null && hit.ValueKind == JsonValueKind.Object && ReadString(hit, "action") == "keep")
            {
                var next = Math.Clamp(ReadInt(hit, "next_in_minutes", FallbackIntervalMinutes), 5, 1440);
                SetNext(item.Id, now.AddMinutes(next), next, "keep:" + ReadString(hit, "reason"));
                App.LogInfo($"提醒保留：{Trim(item.Todo ?? item.Title, 30)} → {next} 分钟后");
                continue;
            }
            // Any matched object whose action is not "keep", including a missing action, ends the
            // reminder.
            if (judged is not null && hit.ValueKind == JsonValueKind.Object)
            {
                Drop(item.Id, "drop:" + ReadString(hit, "reason"));
                dropped.Add(item.Id);
                App.LogInfo($"提醒结束（AI 判断不用再提醒）：{Trim(item.Todo ?? item.Title, 30)}");
                continue;
            }
            // 兜底：提醒 2 次及以上就收掉，否则按固定间隔继续
            if (count >= 2)
            {
                Drop(item.Id, "fallback:已提醒多次仍无回应");
                dropped.Add(item.Id);
            }
            else
            {
                SetNext(item.Id, now.AddMinutes(FallbackIntervalMinutes), FallbackIntervalMinutes, "fallback");
            }
        }

        // 结束了的提醒 → 顺手清掉待办里的这一项，让清单自己变干净。
        foreach (var id in dropped)
            _memory.Repo.UpdateField(id, "todo", null);
    }

    // ------------------------------------------------------------------
    // 状态（reminder_state 表）
    // ------------------------------------------------------------------

    private Dictionary<string, State> LoadStates()
    {
        // Any read error is logged and leaves an empty or partly filled dictionary; in
        // RunOnceAsync items missing from it look fresh and are planned again through the
        // SavePlans upsert.
        var states = new Dictionary<string, State>(StringComparer.Ordinal);
        try
        {
            using var con = Db.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT item_id, next_at, snoozed_until, done_at, mode, interval_minutes, reminded_count, last_decision FROM reminder_state";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetString(0);
                // Null columns map to null times, the fallback interval and a count of 0.
                states[id] = new State(id,
                    r.IsDBNull(1) ? null : Db.ParseUtc(r.GetString(1)),
                    r.IsDBNull(2) ? null : Db.ParseUtc(r.GetString(2)),
                    r.IsDBNull(3) ? null : Db.ParseUtc(r.GetString(3)),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.IsDBNull(5) ? FallbackIntervalMinutes : r.GetInt32(5),
                    r.IsDBNull(6) ? 0 : r.GetInt32(6),
                    r.IsDBNull(7) ? null : r.GetString(7));
            }
        }
        catch (Exception ex) { App.LogInfo("读取提醒状态失败: " + ex.Message); }
        return states;
    }

    private State? LoadState(string itemId) => LoadStates().GetValueOrDefault(itemId);

    private void SavePlans(Dictionary<string, Plan> plans, DateTime now)
    {
        try
        {
            using var con = Db.Open();
            // One connection serves every plan; an exception stops the remaining rows and is only
            // logged.
            foreach (var (id, plan) in plans)
            {
                using var cmd = con.CreateCommand();
                // A new row starts with a count of 0; on conflict only the plan fields change, so
                // reminded_count, done_at and snoozed_until keep their values.
                cmd.CommandText =
                    "INSERT INTO reminder_state(item_id, next_at, mode, interval_minutes, reminded_count, planned_at, last_decision)\n" +
                    "VALUES($i,$n,$m,$iv,0,$p,$r)\n" +
                    "ON CONFLICT(item_id) DO UPDATE SET\n" +
                    "    next_at=$n, mode=$m, interval_minutes=$iv, planned_at=$p, last_decision=$r";
                cmd.Parameters.AddWithValue("$i", id);
                cmd.Parameters.AddWithValue("$n", Db.Iso(plan.FirstAt));
                cmd.Parameters.AddWithValue("$m", plan.Mode);
                cmd.Parameters.AddWithValue("$iv", plan.IntervalMinutes);
                cmd.Parameters.AddWithValue("$p", Db.Iso(now));
                cmd.Parameters.AddWithValue("$r", "plan:" + plan.Reason);
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex) { App.LogInfo("保存提醒计划失败: " + ex.Message); }
    }

    private void MarkReminded(IEnumerable<string> ids)
    {
        try
        {
            using var con = Db.Open();
            foreach (var id in ids)
            {
                using var cmd = con.CreateCommand();
                // Only rows that already exist are updated; an id without a row is left alone.
                cmd.CommandText = "UPDATE reminder_state SET reminded_count=reminded_count+1 WHERE item_id=$i";
                cmd.Parameters.AddWithValue("$i", id);
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex) { App.LogInfo("记录提醒次数失败: " + ex.Message); }
    }

    private void SetNext(string itemId, DateTime nextAt, int intervalMinutes, string decision)
    {
        try
        {
            using var con = Db.Open();
            using var cmd = con.CreateCommand();
            // done_at is not touched, so rescheduling a dropped item leaves it excluded by the due
            // filter.
            cmd.CommandText = "UPDATE reminder_state SET next_at=$n, interval_minutes=$iv, last_decision=$d, snoozed_until=NULL WHERE item_id=$i";
            cmd.Parameters.AddWithValue("$n", Db.Iso(nextAt));
            cmd.Parameters.AddWithValue("$iv", intervalMinutes);
            cmd.Parameters.AddWithValue("$d", decision);
            cmd.Parameters.AddWithValue("$i", itemId);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { App.LogInfo("排下一次提醒失败: " + ex.Message); }
    }

    private void Drop(string itemId, string decision)
    {
        try
        {
            var item = _memory.Repo.Get(itemId);
            var snapshot = item is null ? null
                : (string.IsNullOrWhiteSpace(item.Todo) ? item.Title : item.Todo);
            using var con = Db.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "UPDATE reminder_state SET done_at=$t, next_at=NULL, last_decision=$d, todo_text=COALESCE($x, todo_text) WHERE item_id=$i";
            cmd.Parameters.AddWithValue("$t", Db.IsoNow());
            cmd.Parameters.AddWithValue("$d", decision);
            cmd.Parameters.AddWithValue("$x", (object?)snapshot ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$i", itemId);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { App.LogInfo("关闭提醒失败: " + ex.Message); }
    }

    /// <summary>
    /// 自 <paramref name="sinceUtc"/> 起标为完成的待办 —— 日报靠它把「办了什么」
    /// 落进每日归纳。
    /// </summary>
    public IReadOnlyList<(string ItemId, string Text, DateTime DoneAt, string? Decision)> DoneSince(DateTime sinceUtc)
    {
        var list = new List<(string, string, DateTime, string?)>();
        try
        {
            using var con = Db.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT rs.item_id, COALESCE(rs.todo_text, i.title, i.todo, '（未命名待办）'), rs.done_at, rs.last_decision\n" +
                "FROM reminder_state rs\n" +
                "LEFT JOIN items i ON i.id = rs.item_id\n" +
                "WHERE rs.done_at IS NOT NULL AND rs.done_at >= $s\n" +
                "ORDER BY rs.done_at DESC";
            // The comparison and ORDER BY work on the stored text written by Db.Iso.
            cmd.Parameters.AddWithValue("$s", Db.Iso(sinceUtc));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add((r.GetString(0), r.GetString(1), Db.ParseUtc(r.GetString(2)) ?? DateTime.UtcNow,
                    r.IsDBNull(3) ? null : r.GetString(3)));
        }
        catch (Exception ex) { App.LogInfo("读取已完成待办失败: " + ex.Message); }
        return list;
    }

    /// <summary>当前进行中的待办提醒（用于面板显示）。</summary>
    public IReadOnlyList<ReminderItem> Active(bool includeAll = false)
    {
        if (string.IsNullOrEmpty(_memory.Repo.ScopeUserId)) return Array.Empty<ReminderItem>();
        var states = LoadStates();
        var now = DateTime.UtcNow;
        return _memory.Repo.OpenTodos().Where(item =>
        {
            // Items that were never planned show up only when includeAll is true.
            if (!states.TryGetValue(item.Id, out var s)) return includeAll; // 要全部时才把没排过的也列出来
            if (s.DoneAt is not null) return false;
            if (s.SnoozedUntil is { } snoozed && snoozed > now) return false;
            // With includeAll, every live row is listed whatever its next_at; otherwise only due
            // rows are.
            if (includeAll) return true;
            return s.NextAt is { } next && next <= now;
        }).Select(item =>
        {
            states.TryGetValue(item.Id, out var s);
            return new ReminderItem(item, s?.NextAt, s?.Mode, s?.RemindedCount ?? 0, s?.LastDecision);
        }).ToList();
    }

    /// <summary>把当前进行中的提醒按类别归拢。</summary>
    public IReadOnlyList<ReminderGroup> Collect(bool includeAll = false)
        => MakeGroups(Active(includeAll).Select(r => r.Item).ToList(), LoadStates());

    /// <summary>
    /// Groups by CategoryOf, orders items in a group by EventDate text with missing dates read as
    /// "9999" so they sort after dates with a smaller year, then orders groups by size, largest
    /// first, breaking ties by category name.
    /// </summary>
    private IReadOnlyList<ReminderGroup> MakeGroups(List<Item> items, Dictionary<string, State> states)
    {
        if (items.Count == 0) return Array.Empty<ReminderGroup>();
        return items.GroupBy(item => CategoryOf(item))
            .Select(g => new ReminderGroup(
                g.Key,
                g.OrderBy(i => i.EventDate ?? "9999").Select(i =>
                {
                    states.TryGetValue(i.Id, out var s);
                    return new ReminderItem(i, s?.NextAt, s?.Mode, s?.RemindedCount ?? 0, s?.LastDecision);
                }).ToList()))
            .OrderByDescending(g => g.Items.Count)
            .ThenBy(g => g.Category, StringComparer.Ordinal)
            .ToList();
    }

    private static string CategoryOf(Item item)
    {
        // Blank tags are skipped, so an item whose tags are all blank goes to the uncategorised
        // bucket.
        var tag = item.Tags.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        return string.IsNullOrWhiteSpace(tag) ? "未分类" : tag.Trim();
    }

    /// <summary>
    /// 把所有进行中的待办都设为「现在就到点」，同时清掉推迟（<c>snoozed_until</c>），返回受影响条数。
    /// 调试用：让用户不用等排期就能马上看到面板的实际效果。
    /// </summary>
    public int ForceDueNow()
    {
        try
        {
            using var con = Db.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "UPDATE reminder_state SET next_at=$n, snoozed_until=NULL WHERE done_at IS NULL";
            cmd.Parameters.AddWithValue("$n", Db.IsoNow());
            return cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { App.LogInfo("强制到点失败: " + ex.Message); return 0; }
    }

    /// <summary>把指定的提醒推后若干分钟（至少 1 分钟）。</summary>
    public void Snooze(IEnumerable<string> ids, int minutes)
    {
        // Zero or negative minutes become 1, e.g. Snooze(ids, 0) delays by one minute.
        var until = DateTime.UtcNow.AddMinutes(Math.Max(1, minutes));
        try
        {
            using var con = Db.Open();
            foreach (var id in ids)
            {
                using var cmd = con.CreateCommand();
                // next_at is set to the same moment as snoozed_until, so the item comes due
                // exactly when the snooze ends; the insert gives unplanned items a row so
                // PlanAsync no longer treats them as fresh.
                cmd.CommandText =
                    "INSERT INTO reminder_state(item_id, snoozed_until, next_at) VALUES($i,$u,$u)\n" +
                    "ON CONFLICT(item_id) DO UPDATE SET snoozed_until=$u, next_at=$u";
                cmd.Parameters.AddWithValue("$i", id);
                cmd.Parameters.AddWithValue("$u", Db.Iso(until));
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex) { App.LogInfo("推迟提醒失败: " + ex.Message); }
    }

    /// <summary>用户点「做完了」：这条提醒关闭，<b>并且把待办一起取完</b>。</summary>
    public void Complete(string itemId)
    {
        try
        {
            Drop(itemId, "user:done");
            _memory.Repo.UpdateField(itemId, "todo", null);
        }
        catch (Exception ex) { App.LogInfo("标记完成失败: " + ex.Message); }
    }

    /// <summary>
    /// 用户回答「做得怎么样」：据此调节下一次催办的节奏。
    /// <list type="bullet">
    /// <item>「没做成」→ 下一次按兜底间隔（最勤）</item>
    /// <item>「一般」→ 间隔放宽到 2 倍</item>
    /// <item>其它 → 间隔放宽到 4 倍</item>
    /// </list>
    /// </summary>
    public void Rate(string itemId, string rating)
    {
        try
        {
            // With a fallback of 30: "没做成" gives 30 minutes, "一般" gives 60, and anything else
            // gives 120.
            var gap = rating switch
            {
                "没做成" => FallbackIntervalMinutes,
                "一般" => FallbackIntervalMinutes * 2,
                _ => FallbackIntervalMinutes * 4,
            };
            // done_at is left as it is, so rating an item that was already completed does not
            // bring it back.
            SetNext(itemId, DateTime.UtcNow.AddMinutes(gap), gap, "review:" + rating);
        }
        catch (Exception ex) { App.LogInfo("记录完成情况失败: " + ex.Message); }
    }

    // ------------------------------------------------------------------
    // AI 调用 + JSON 小工具
    // ------------------------------------------------------------------

    public void Dispose()
    {
        // Only stops the timer; a round already running carries on to its end.
        lock (_gate) { _timer?.Dispose(); _timer = null; }
    }

    private async Task<JsonElement?> AskAsync(string prompt, bool isArray)
    {
        if (!_memory.Ai.Enabled) return null;
        try
        {
            // The AI call is cut off after 20 seconds; the cancellation lands in the catch and
            // falls back to the rules.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var raw = await _memory.Ai.ChatAsync(new[] { new ChatMessage("system", prompt) }, jsonMode: true, cts.Token).ConfigureAwait(false);
            // Greedy match from the first opening bracket to the last closing one, dropping any
            // text the model wrapped around the JSON.
            var pattern = isArray ? @"\[[\s\S]*\]" : @"\{[\s\S]*\}";
            var match = Regex.Match(raw, pattern);
            if (!match.Success) return null;
            using var doc = JsonDocument.Parse(match.Value);
            // Cloned because the JsonDocument is disposed when this block ends.
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            App.LogInfo("提醒 AI 判断失败（用兜底规则）: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A property that is absent or not a JSON string reads as null.
    /// </summary>
    private static string? ReadString(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>把 AI 给的「2026-07-03 10:00」按本地时间解析。AI 用的是用户的本地时钟，
    /// 就按本地解 —— 若当作 UTC，提醒时间就会偏掉。</summary>
    private static DateTime? ParseLocalTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        // 先按几种固定格式精确解析，不行再走 TryParse 兜底
        string[] formats = { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss" };
        // Exact formats use the invariant culture and give an unspecified Kind, read by callers as
        // local time.
        if (DateTime.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var exact))
            return exact;
        // The loose parse uses the current culture and accepts whatever it recognises.
        return DateTime.TryParse(text, out var loose) ? loose : null;
    }

    /// <summary>
    /// Accepts JSON integers or numeric strings: "15" gives 15, while 15.5 fails TryGetInt32 and
    /// returns the fallback.
    /// </summary>
    private static int ReadInt(JsonElement el, string name, int fallback)
    {
        if (!el.TryGetProperty(name, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        return fallback;
    }

    /// <summary>
    /// Null becomes empty and newlines become spaces before cutting; 50 characters with max 40
    /// gives the first 40 plus an ellipsis.
    /// </summary>
    private static string Trim(string text, int max)
    {
        var value = (text ?? "").Replace("\n", " ").Trim();
        return value.Length > max ? value[..max] + "…" : value;
    }

    /// <summary>
    /// Sunday is the default arm, so every DayOfWeek gets a name.
    /// </summary>
    private static string WeekdayCn(DateTime value) => value.DayOfWeek switch
    {
        DayOfWeek.Monday => "周一", DayOfWeek.Tuesday => "周二", DayOfWeek.Wednesday => "周三",
        DayOfWeek.Thursday => "周四", DayOfWeek.Friday => "周五", DayOfWeek.Saturday => "周六",
        _ => "周日",
    };

    /// <summary>
    /// One reminder_state row as read by LoadStates; a null NextAt means nothing is scheduled, and
    /// a non-null DoneAt means the reminder has ended.
    /// </summary>
    public sealed record State(
        string ItemId,
        DateTime? NextAt,
        DateTime? SnoozedUntil,
        DateTime? DoneAt,
        string? Mode,
        int IntervalMinutes,
        int RemindedCount,
        string? LastDecision);

    /// <summary>
    /// A first-run schedule from PlanAsync; FirstAt is UTC and Reason is saved with a "plan:"
    /// prefix.
    /// </summary>
    private sealed record Plan(string Mode, int IntervalMinutes, DateTime FirstAt, string Reason);
}
