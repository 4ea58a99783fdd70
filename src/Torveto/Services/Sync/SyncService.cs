/*
 * Keeps a local memory store in step with a server by sending recent local changes and merging the
 * server's changes, one POST to /api/sync per round. RequestSync (debounced) and the timer loop
 * started by Start both call SyncOnceAsync. SyncOnceAsync takes _gate without waiting and repeats
 * OneRoundAsync until no side reports more, up to MaxRoundsPerSync rounds. Each round reads
 * sequence cursors and push timestamps from _store, posts the listed changes, merges the reply,
 * and only then moves cursors and timestamps. All of that state is scoped to the endpoint's user,
 * or to the global current user when there is no endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using Torveto.Data;
using Torveto.Models;
using Torveto.Services.MultiUser;

namespace Torveto.Services.Sync
{
    /// <summary>
    /// 记忆同步（客户端）：把本机记录/聊天/附件推到服务器，再把服务器上
    /// “自上次同步以来”的改动拉回本机 —— 这样网页端和未来的手机端都能
    /// 看到同一份记忆。
    ///
    /// 设计上是“增量 + 按记录合并”：同步不上传本地库，只收发近期变更，
    /// 所以陈旧设备不会把服务器上的旧数据反向覆盖回去。
    ///
    /// 触发方式：记忆库有写入后 debounce 约 2.5 秒触发一次；另外按 IntervalMinutes 定时同步。
    /// 同一时刻的请求由 _gate 串行化，避免并发推送产生重复。
    ///
    /// 迁移期：免登录的已经禁用云同步（见 Enabled）——免登录数据要靠
    /// SyncOnboarder 接管上传才能保留。
    /// </summary>
    public sealed partial class SyncService
    {
        private readonly MemoryService _memory;
        private readonly SyncService.Endpoint? _endpoint;
        /// <summary>
        /// Holds the pull cursors, push timestamps, tombstones, chat and metadata that every round
        /// reads and writes. Its ScopeUserId is set in the constructor and again at the start of
        /// each round.
        /// </summary>
        private readonly SyncStore _store = new SyncStore();
        /// <summary>
        /// One client for the service's lifetime, with each send bounded at 120 seconds.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };
        /// <summary>
        /// Single-slot semaphore taken with a zero timeout, so a second caller gives up instead of
        /// queueing behind a running sync.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly object _debounceLock = new();
        /// <summary>
        /// Token source of the newest pending RequestSync; _debounceLock keeps the
        /// cancel-and-replace step atomic when writes call RequestSync from several threads.
        /// </summary>
        private CancellationTokenSource? _debounce;
        /// <summary>
        /// Cancels the timer loop; replaced on each Start and cleared by Stop.
        /// </summary>
        private CancellationTokenSource? _loopCts;

        /// <summary>定时同步间隔（分钟）。默认 5 分钟，客户端可配。</summary>
        public int IntervalMinutes
        {
            get => _intervalMinutes;
            set
            {
                // The stored value is not clamped; only the timer period is clamped to at least
                // one minute, e.g. 0 becomes 1.
                _intervalMinutes = value;
                // 循环已在跑：新间隔立刻生效，下次按新间隔等。
                try { if (_timer is { } timer) timer.Period = TimeSpan.FromMinutes(Math.Max(1, value)); }
                catch (ObjectDisposedException) { }
            }
        }
        private int _intervalMinutes = 5;
        /// <summary>
        /// Set by the loop task once it creates its timer, so the IntervalMinutes setter can retune
        /// a running loop. When the loop ends the timer is disposed, hence the
        /// ObjectDisposedException catch in the setter.
        /// </summary>
        private PeriodicTimer? _timer;

        /// <summary>
        /// Without an endpoint, token, server and user are read from AuthService and App.Config
        /// each time, so they follow global account switches.
        /// </summary>
        public SyncService(MemoryService memory) : this(memory, null)
        {
        }

        /// <summary>绑定指定账号端点的同步服务：账号切换/注销后旧服务停摆。标记迁移：注入用户。</summary>
        public SyncService(MemoryService memory, SyncService.Endpoint? endpoint)
        {
            _memory = memory;
            _endpoint = endpoint;
            // 标记4：游标/待发/墓碑全按当前用户隔离。
            _store.ScopeUserId = endpoint?.UserId ?? AuthService.CurrentUserId;
        }

        /// <summary>
        /// Set only after a round succeeds, so a failure leaves the last good sync time for the UI.
        /// </summary>
        public DateTime? LastSyncUtc { get; private set; }
        public string? LastError { get; private set; }
        public bool IsSyncing { get; private set; }
        /// <summary>本次会话累计推送/拉回的条目数，供状态条显示。</summary>
        public int LastPushed { get; private set; }
        /// <summary>
        /// Both counters hold totals for the latest SyncOnceAsync call and are overwritten after
        /// every round of it, including a failed round that still counts what it tried to push.
        /// </summary>
        public int LastPulled { get; private set; }

        /// <summary>
        /// Raised at the start and in the finally of SyncOnceAsync, on whichever thread runs the
        /// sync.
        /// </summary>
        public event Action? StateChanged;

        /// <summary>
        /// 同步开关：必须同时满足 ①已登录账号 ②服务器地址不为空。
        /// 免登录的已经禁用——免登录数据要靠 SyncOnboarder 接管上传才能留下。
        /// </summary>
        public bool Enabled
        {
            get
            {
                // Example: a token with an empty server URL disables sync. BaseUrl has trailing
                // slashes trimmed, so a lone "/" also counts as empty.
                if (Token == null || (BaseUrl?.Length ?? 0) <= 0) { return false; }
                // 标记3：账号端点固定，不看全局当前用户（免登录/本地账号不被误推云端）
                if (_endpoint != null) { return true; }
                // Global fallback: without an endpoint, a local account is not synced even when a
                // token is present.
                return AuthService.IsAuthenticated && AuthService.CurrentUser is { IsLocal: false };
            }
        }

        /// <summary>标记3：账号端点 token/server，固定不随全局切换。</summary>
        public string? Token => _endpoint?.Token ?? AuthService.SyncToken;
        /// <summary>
        /// Trailing slashes are removed so appending "/api/sync" does not produce a double slash.
        /// </summary>
        public string BaseUrl => (_endpoint?.BaseUrl ?? App.Config.AuthServerUrl ?? string.Empty).TrimEnd('/');

        /// <summary>启动定时循环。幂等：重复调用会先停掉旧循环。迁移期间循环照常跑，但 Enabled 为假时不做事。</summary>
        public void Start()
        {
            // Stopping first means repeated Start calls leave a single loop running.
            Stop();
            _loopCts = new CancellationTokenSource();
            var ct = _loopCts.Token;
            // The period is fixed here at one minute or more; later changes reach the timer
            // through the IntervalMinutes setter.
            var period = TimeSpan.FromMinutes(Math.Max(1, IntervalMinutes));
            _ = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(period);
                _timer = timer;
                try
                {
                    // WaitForNextTickAsync throws on cancellation, which the outer catch treats as
                    // a normal exit. The first sync comes one full period after Start, not at
                    // once.
                    while (await timer.WaitForNextTickAsync(ct))
                    {
                        // A disabled service keeps ticking without syncing, so signing in later
                        // resumes syncing without another Start.
                        if (!Enabled) { continue; }
                        // Passing the loop token lets Stop cancel a sync in progress; other
                        // failures are logged and the loop waits for the next tick.
                        try { await SyncOnceAsync(ct); }
                        catch (OperationCanceledException) { return; }
                        catch (Exception ex) { App.LogInfo("定时同步失败: " + ex.Message); }
                    }
                }
                catch (OperationCanceledException) { /* 正常停止 */ }
            }, ct);
            App.LogInfo($"同步定时器已启动，间隔 {IntervalMinutes} 分钟");
        }

        /// <summary>停止定时循环（注销/退出时调用）。</summary>
        public void Stop()
        {
            // Cancel can throw if the source was already disposed, which the empty catch absorbs;
            // disposing after cancelling releases the token the loop task observes.
            try { _loopCts?.Cancel(); } catch { }
            _loopCts?.Dispose();
            _loopCts = null;
        }

        /// <summary>
        /// 请求一次同步（debounce）。负责用户的写入成功后调用。
        /// </summary>
        public void RequestSync(int delayMs = 2500)
        {
            // Requests made while disabled are dropped at once, not queued for later.
            if (!Enabled) return;
            CancellationTokenSource cts;
            lock (_debounceLock)
            {
                // Cancelling the previous source restarts the delay: writes at 0 s, 1 s and 2 s
                // with the default 2500 ms give one sync near 4.5 s. The old token was also handed
                // to its SyncOnceAsync, so cancelling it also reaches a sync that has already
                // begun.
                try { _debounce?.Cancel(); } catch { }
                cts = new CancellationTokenSource();
                _debounce = cts;
            }
            var ct = cts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs, ct);
                    await SyncOnceAsync(ct);
                }
                catch (OperationCanceledException) { /* debounce 被新请求取消 */ }
                catch (Exception ex) { App.LogInfo("变更触发同步失败: " + ex.Message); }
            }, ct);
        }

        /// <summary>
        /// 执行一轮完整的双向同步（推 + 拉）。会一直循环直到服务器不再
        /// 报 more，以消化积压。返回是否成功。
        /// </summary>
        public async Task<bool> SyncOnceAsync(CancellationToken ct = default)
        {
            if (!Enabled) return false;
            // With a zero timeout, this call returns false at once if another call holds the gate.
            // This return comes before the try, so the finally that releases the gate runs only
            // for the call that acquired it.
            if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return false; // 已有一轮在跑

            IsSyncing = true;
            StateChanged?.Invoke();

            try
            {
                // Captured before the first round so the drained-case watermark below cannot cover
                // writes made while rounds were running.
                var startedUtc = DateTime.UtcNow;
                bool drained = false;
                int pushedTotal = 0, pulledTotal = 0;
                int round = 1;
                while (true)
                {
                    var (ok, moreFlag, pushed, pulled) = await OneRoundAsync(ct).ConfigureAwait(false);
                    pushedTotal += pushed;
                    pulledTotal += pulled;
                    LastPushed = pushedTotal;
                    LastPulled = pulledTotal;
                    // A failed round ends the call without touching LastSyncUtc; LastError keeps
                    // whatever PostAsync recorded.
                    if (!ok) { return false; }
                    LastSyncUtc = DateTime.UtcNow;
                    LastError = null;
                    // The loop stops when nothing more is reported, after 30 rounds, or on
                    // cancellation; only the first case counts as drained.
                    if (!moreFlag || round >= MaxRoundsPerSync || ct.IsCancellationRequested)
                    {
                        drained = !moreFlag;
                        break;
                    }
                    round++;
                }

                // 积压全部消化完：推送水位直接对齐本机最大修改时间
                // （不超过这次同步开始的时间：同步期间新写的还没发出去）
                if (drained)
                {
                    // Example: a sync started at 10:00:00 whose newest local item is at 09:59:58
                    // moves the item watermark to 09:59:58. An item stamped 10:00:01 leaves the
                    // watermark alone, so the next sync still lists it. Maxima at or before
                    // UnixEpoch are ignored.
                    var stampUtc = startedUtc;
                    var itemMax = _store.MaxItemTs();
                    if (itemMax > DateTime.UnixEpoch && itemMax <= stampUtc) { _store.SetPushTs("items", itemMax); }
                    var chatMax = _store.MaxChatTs();
                    if (chatMax > DateTime.UnixEpoch && chatMax <= stampUtc) { _store.SetPushTs("chat", chatMax); }
                    var relationMax = _store.MaxRelationTs();
                    if (relationMax > DateTime.UnixEpoch && relationMax <= stampUtc) { _store.SetPushTs("relations", relationMax); }
                }

                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
            catch (Exception ex) // 服务器超时（HttpClient 超时也抛取消）同样记下原因
            {
                // Exceptions escaping a round skip that round's cursor and watermark updates, so
                // its records are listed again on the next sync.
                LastError = ex.Message;
                App.LogInfo("同步失败: " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
            finally
            {
                IsSyncing = false;
                StateChanged?.Invoke();
                _gate.Release();
            }
        }

        /// <summary>
        /// 一轮双向同步：读取待推条目 → POST → 把拉回的条目合并入本地库。
        /// </summary>
        private async Task<(bool ok, bool more, int pushed, int pulled)> OneRoundAsync(CancellationToken ct)
        {
            // 标记4：游标/待发/墓碑按当前用户隔离——防止 A 的游标把 B 的同步请求搞偏。
            _store.ScopeUserId = _endpoint?.UserId ?? AuthService.CurrentUserId;
            // Pull side: one server sequence cursor per stream tells the server what this device
            // has already received.
            var sinceItems = _store.GetSeqCursor("items");
            var sinceChat = _store.GetSeqCursor("chat");
            var sinceFiles = _store.GetSeqCursor("files");
            var sinceProfile = _store.GetSeqCursor("profile");
            var sinceRelations = _store.GetSeqCursor("relations");

            // 待推：自推送水位之后本机发生过的修改
            var listedUtc = DateTime.UtcNow;
            // Push side: local timestamps mark how far items, chat and relations have been sent.
            // listedUtc was captured just before these are read.
            var itemWatermark = _store.GetPushTs("items");
            var chatWatermark = _store.GetPushTs("chat");
            // Each list is capped at 500; hitting a cap makes the round report more, so the rest
            // goes in a following round.
            var changed = _memory.Repo.ListChangedSince(itemWatermark, 500);
            // Tombstones come from the store and are cleared only after the server has answered
            // successfully.
            var tombstones = _store.PendingTombstones(500);
            var chats = _store.ChatSince(chatWatermark, 500);
            var relWatermark = _store.GetPushTs("relations");
            // A new repository scoped to the same user as _store, so relations follow the same
            // per-user isolation.
            var localRelations = new RelationRepository { ScopeUserId = _store.ScopeUserId }
                .ListChangedSince(relWatermark, 500);

            // 一次性补推本机个人资料（邮箱）：首次连上时推上去，之后服务器有则优先保留
            var request = new WireRequest
            {
                SinceSeqItems = sinceItems,
                SinceSeqChat = sinceChat,
                SinceSeqFiles = sinceFiles,
                SinceSeqProfile = sinceProfile,
                SinceSeqRelations = sinceRelations
            };
            foreach (var it in changed) { request.Items.Add(ToWire(it)); }
            // Deletions travel as items with Deleted set, and all three timestamps carry the
            // deletion time ts.
            foreach (var (id, ts) in tombstones)
            {
                request.Items.Add(new WireItem
                {
                    Id = id,
                    Deleted = true,
                    DeletedAt = ts,
                    UpdatedAt = ts,
                    CreatedAt = ts
                });
            }
            foreach (var c in chats) { request.Chat.Add(new WireChat { Id = c.Id, Role = c.Role, Content = c.Content, CreatedAt = c.CreatedAtUtc }); }
            foreach (var r in localRelations) { request.Relations.Add(ToWireRelation(r)); }
            // The profile is sent each round until profile_pushed is "1", which ApplyProfile sets
            // once the server returns a profile. The email comes from the signed-in user, or else
            // from one cached by an earlier pull.
            if (_store.GetMeta("profile_pushed") != "1")
            {
                var email = AuthService.CurrentUser?.Email ?? _store.GetMeta("profile_email");
                if (!string.IsNullOrWhiteSpace(email))
                {
                    request.Profile = new WireProfile { Email = email, UpdatedAt = Db.UtcNowFloored() };
                }
            }

            // 附件：随本轮顺带推送待上传的（数量与体积都设上限，剩下的留待下一轮）
            var (files, sentFileIds, heldAt) = CollectFiles(changed);
            request.Files = files;

            // Tombstones count because they sit in request.Items; the profile does not count.
            var pushed = request.Items.Count + request.Chat.Count + request.Files.Count + request.Relations.Count;

            WireResponse? resp = await PostAsync(request, ct).ConfigureAwait(false);
            // On failure nothing below runs: no file is marked sent, tombstones stay and
            // watermarks stay put, so the same changes are listed again.
            if (resp == null) { return (false, false, pushed, 0); }

            // Merged before the watermarks move, so the local maxima read below can already
            // include records just pulled.
            var pulled = ApplyResponse(resp);

            var sendStampFiles = Db.UtcNowFloored();
            // Files are stamped with a time taken after the response. The sent checks skip a file
            // while this stamp is not earlier than its record's UpdatedAt.
            foreach (var id in sentFileIds) { _store.MarkFileSent(id, sendStampFiles); }
            if (tombstones.Count > 0)
            {
                _store.ClearTombstones(tombstones.Select(t => t.Item1));
            }

            // 本轮没有待推记录时，推送水位对齐本机最大修改时间
            // （不超过本轮列出待推之前的时间：等服务器时新写的还没发，也避免把未来时间戳当成已同步）。
            var stampUtc = listedUtc;
            // With nothing to push: if the newest local item is at 10:00:02 and listedUtc is
            // 10:00:03, the watermark moves to 10:00:02. A newest item at 10:00:04, written after
            // listing or stamped ahead, keeps the watermark where it was.
            if (changed.Count == 0)
            {
                var localMax = _store.MaxItemTs();
                if (localMax > DateTime.UnixEpoch && localMax <= stampUtc) { _store.SetPushTs("items", localMax); }
            }
            if (chats.Count == 0)
            {
                var localMax = _store.MaxChatTs();
                if (localMax > DateTime.UnixEpoch && localMax <= stampUtc) { _store.SetPushTs("chat", localMax); }
            }
            if (localRelations.Count == 0)
            {
                var localMax = _store.MaxRelationTs();
                if (localMax > DateTime.UnixEpoch && localMax <= stampUtc) { _store.SetPushTs("relations", localMax); }
            }

            // 拉取水位：服务器给出的游标
            if (resp.SinceSeqItems is long seqItems) { _store.SetSeqCursor("items", seqItems); }
            // Each cursor is replaced only when the response carries a value; a missing one keeps
            // its old position.
            if (resp.SinceSeqChat is long seqChat) { _store.SetSeqCursor("chat", seqChat); }
            if (resp.SinceSeqFiles is long seqFiles) { _store.SetSeqCursor("files", seqFiles); }
            if (resp.SinceSeqProfile is long seqProfile) { _store.SetSeqCursor("profile", seqProfile); }
            if (resp.SinceSeqRelations is long seqRel) { _store.SetSeqCursor("relations", seqRel); }
            // 只有本轮确实发出去的记录才推进推送水位；附件超出本轮预算的记录停在它之前，下一轮连附件再发
            if (changed.Count > 0) { _store.SetPushTs("items", heldAt?.AddTicks(-10) ?? changed.Max(i => i.UpdatedAt)); }
            // Chat and relations have no held case, so the newest sent timestamp becomes their
            // watermark.
            if (chats.Count > 0) { _store.SetPushTs("chat", chats.Max(c => c.CreatedAtUtc)); }
            if (localRelations.Count > 0) { _store.SetPushTs("relations", localRelations.Max(r => r.UpdatedAt)); }

            // more = 双向都按各自的批上限截断；另外只要本轮上限满了，
            // 剩下的记录/聊天/附件本轮没发出去也没清待发队列，要继续发完。
            bool more = resp.More || HasPendingFiles(changed) || tombstones.Count >= 500 || changed.Count >= 500 || chats.Count >= 500 || localRelations.Count >= 500;
            // more is also true when attachments remain or any local batch reached 500. For
            // example, 500 changed items with resp.More false still ask for another round.
            return (true, more, pushed, pulled);
        }

        /// <summary>本轮后仍待上传的附件：附件未发过，或发送时间早于记录的修改时间。</summary>
        private bool HasPendingFiles(IEnumerable<Item> changed)
        {
            // Same test as CollectFiles: a record's file is pending when it has no sent time or
            // its sent time is earlier than the record's UpdatedAt. Records without a StoredName
            // have no file.
            foreach (var it in changed)
            {
                if (string.IsNullOrEmpty(it.StoredName)) { continue; }
                var sent = _store.FileSentAt(it.StoredName);
                if (sent is DateTime t && t >= it.UpdatedAt) { continue; }
                return true;
            }
            return false;
        }

        /// <summary>挑出本轮待推送的本地附件（若本机有），控制单轮数量与总体积。</summary>
        private (List<WireFile> files, List<string> ids, DateTime? heldAt) CollectFiles(IEnumerable<Item> changed)
        {
            var list = new List<WireFile>();
            var ids = new List<string>();

            var uploadsDir = _memory.UploadsDir;
            // Without an uploads directory no files are collected and heldAt stays null, so the
            // item watermark moves past these records.
            if (string.IsNullOrEmpty(uploadsDir)) { return (list, ids, null); }

            long budget = 0;

            foreach (var it in changed)
            {
                if (string.IsNullOrEmpty(it.StoredName)) { continue; }

                var sent = _store.FileSentAt(it.StoredName);
                if (sent is DateTime t && t >= it.UpdatedAt) { continue; } // 已发且没变

                var path = Path.Combine(uploadsDir, it.StoredName);
                if (!File.Exists(path)) { continue; }
                var info = new FileInfo(path);
                // Missing, empty and oversized files are skipped without holding the record, so
                // they do not stop the watermark.
                if (info.Length <= 0 || info.Length > SyncMaxFileBytes) { continue; }

                // Base64 体积（约 1.33 倍）计入预算
                long costEstimate = ((info.Length + 2) / 3) * 4;
                // The cost is the Base64 size, ((length + 2) / 3) * 4. A 12 MiB file costs 16 MiB,
                // so after one such file a second would exceed the 24 MiB budget and is held.
                // Returning here also stops the scan of later records, even those with smaller
                // files.
                if (budget + costEstimate > SyncFileBudgetBytes) { return (list, ids, it.UpdatedAt); } // 剩下的等下一轮

                try
                {
                    // A read failure is logged, and that record is neither held nor marked sent.
                    var bytes = File.ReadAllBytes(path);
                    list.Add(new WireFile
                    {
                        Id = it.StoredName!,
                        MimeType = it.MimeType,
                        DataBase64 = Convert.ToBase64String(bytes),
                        UpdatedAt = it.UpdatedAt
                    });
                    ids.Add(it.StoredName!);
                    budget += costEstimate;
                }
                catch (IOException ex)
                {
                    App.LogInfo($"附件读取失败 {it.StoredName}: {ex.Message}");
                }
            }
            return (list, ids, null);
        }

        /// <summary>把服务器下发的内容合并进本地库。返回新增/更新的条目数。</summary>
        private int ApplyResponse(WireResponse resp)
        {
            // Counts each written file, each chat entry reported as added, each delete, and each
            // accepted item or relation; the total becomes the round's pulled count.
            var applied = 0;

            // 附件先落盘（条目引用的 storedName 依赖它们）
            var uploadsDir = _memory.UploadsDir;
            if (!string.IsNullOrEmpty(uploadsDir))
            {
                foreach (var wf in resp.Files ?? new List<WireFile>())
                {
                    // Entries without data are skipped, so no empty file replaces an existing one.
                    if (string.IsNullOrWhiteSpace(wf.DataBase64)) { continue; }
                    try
                    {
                        var name = Path.GetFileName(wf.Id); // 防路径穿越
                        // GetFileName keeps only the last path segment, e.g. "a/b/c.png" becomes
                        // "c.png". An Id ending in a separator yields an empty name and is
                        // skipped.
                        if (string.IsNullOrWhiteSpace(name)) { continue; }
                        var bytes = Convert.FromBase64String(wf.DataBase64);
                        File.WriteAllBytes(Path.Combine(uploadsDir, name), bytes);
                        // Recording the server's UpdatedAt as the sent time keeps this file from
                        // being pushed back while its record has not changed since.
                        _store.MarkFileSent(name, wf.UpdatedAt ?? DateTime.UtcNow);
                        applied++;
                    }
                    catch (Exception ex)
                    {
                        App.LogInfo($"附件落盘失败 {wf.Id}: {ex.Message}");
                    }
                }
            }

            // 聊天历史
            foreach (var wc in resp.Chat ?? new List<WireChat>())
            {
                if (string.IsNullOrWhiteSpace(wc.Id)) { continue; }
                // Only entries AppendChat reports as added are counted; missing content and time
                // default to empty text and the current time.
                if (_store.AppendChat(wc.Id, wc.Role, wc.Content ?? string.Empty, wc.CreatedAt ?? DateTime.UtcNow)) { applied++; }
            }

            // 资料（邮箱）
            if (resp.Profile != null) { ApplyProfile(resp.Profile); }

            // 记录与关系
            foreach (var wi in resp.Items ?? new List<WireItem>())
            {
                if (string.IsNullOrWhiteSpace(wi.Id)) { continue; }
                if (wi.Deleted)
                {
                    // Deletes are counted whether or not the record existed locally.
                    _memory.ApplyRemoteDelete(wi.Id);
                    applied++;
                    continue;
                }
                var item = ToItem(wi);
                // ApplyRemoteItem's result decides whether the item counts as pulled.
                if (_memory.ApplyRemoteItem(item)) { applied++; }
            }
            var relationRepo = new RelationRepository { ScopeUserId = _store.ScopeUserId };
            foreach (var wr in resp.Relations ?? new List<WireRelation>())
            {
                var relation = ToRelation(wr);
                // Relations missing an id, either record id or a type come back null from
                // ToRelation and are skipped.
                if (relation != null && relationRepo.UpsertSynced(relation)) { applied++; }
            }
            return applied;
        }

        private void ApplyProfile(WireProfile p)
        {
            // Each field is stored only when present, so an empty value from the server leaves the
            // cached one.
            if (!string.IsNullOrWhiteSpace(p.Email)) { _store.SetMeta("profile_email", p.Email); }
            if (!string.IsNullOrWhiteSpace(p.DisplayName)) { _store.SetMeta("profile_name", p.DisplayName); }
            if (p.UpdatedAt is DateTime updated) { _store.SetMeta("profile_updated_at", Db.Iso(updated)); }
            _store.SetMeta("profile_pushed", "1"); // 服务器已有权威值，不必再补推

            // 这里只同步“服务器给出的邮箱”到本机显示，不影响登录状态。
            var current = AuthService.CurrentUser;
            // The persisted user is rewritten only when the email actually differs.
            if (current != null && !string.IsNullOrWhiteSpace(p.Email) && current.Email != p.Email)
            {
                current.Email = p.Email;
                AuthService.PersistCurrentUser();
            }
        }

        /// <summary>POST 一轮同步。服务器拒绝或响应无法解析时返回 null 并记下 LastError。必须附带登录 token。</summary>
        private async Task<WireResponse?> PostAsync(WireRequest body, CancellationToken ct)
        {
            var token = Token;
            // Checked again because Token can change after Enabled was read. This path returns
            // null without setting LastError.
            if (string.IsNullOrWhiteSpace(token)) { return null; } // 未登录（免登录用户）

            var payload = JsonSerializer.Serialize(body, JsonOpts);
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/sync");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            // ResponseHeadersRead lets the status be checked before the body is read.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // A 401 ends the round. Without an endpoint, the global sync token is cleared as well.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                LastError = "登录状态已失效，请重新登录";
                // 标记3：只清全局 token；账号端点的 token 不动。
                if (_endpoint == null) { AuthService.ClearSyncToken(); }
                return null;
            }

            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The error body is cut to 200 characters for LastError.
            if (!resp.IsSuccessStatusCode)
            {
                LastError = $"服务器返回 {(int)resp.StatusCode}: {Trim(text, 200)}";
                return null;
            }

            try
            {
                // A literal null body deserializes to null, which the caller treats like any other
                // failure.
                return JsonSerializer.Deserialize<WireResponse>(text, JsonOpts);
            }
            catch (JsonException ex)
            {
                LastError = "响应解析失败: " + ex.Message;
                return null;
            }
        }

        // ──────────── 辅助 ────────────

        private static string Trim(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

        // ──────────── 本机模型 ⇄ 线上数据 ────────────

        private const int MaxRoundsPerSync = 30;

        /// <summary>单轮附件总体积预算（按 Base64 后的估算体积计）。</summary>
        private const long SyncFileBudgetBytes = 24L * 1024 * 1024;

        /// <summary>单文件同步上限，超过的附件不推送。</summary>
        private const long SyncMaxFileBytes = 12L * 1024 * 1024;

        /// <summary>
        /// Any blank required field rejects the whole relation.
        /// </summary>
        private static RecordRelation? ToRelation(WireRelation w)
        {
            if (string.IsNullOrWhiteSpace(w.RelationId) || string.IsNullOrWhiteSpace(w.FromRecordId) ||
                string.IsNullOrWhiteSpace(w.ToRecordId) || string.IsNullOrWhiteSpace(w.RelationType))
            {
                return null;
            }
            // Missing times fall back: UpdatedAt to CreatedAt and then to now, and a Deleted flag
            // without DeletedAt is treated as deleted now.
            return new RecordRelation
            {
                RelationId = w.RelationId,
                FromRecordId = w.FromRecordId,
                ToRecordId = w.ToRecordId,
                RelationType = w.RelationType,
                ProjectId = w.ProjectId,
                EventId = w.EventId,
                CreatedAt = w.CreatedAt ?? DateTime.UtcNow,
                UpdatedAt = w.UpdatedAt ?? w.CreatedAt ?? DateTime.UtcNow,
                DeletedAt = w.DeletedAt ?? (w.Deleted ? DateTime.UtcNow : (DateTime?)null)
            };
        }

        /// <summary>
        /// Deleted is false in this mapping because deletions are sent from tombstones.
        /// </summary>
        private static WireItem ToWire(Item it) => new WireItem
        {
            Id = it.Id,
            Title = it.Title,
            Content = it.Content,
            Summary = it.Summary,
            Tags = it.Tags,
            People = it.People,
            EventDate = it.EventDate,
            Todo = it.Todo,
            FileName = it.FileName,
            StoredName = it.StoredName,
            MimeType = it.MimeType,
            Status = it.Status,
            Origin = it.Origin,
            SourceId = it.SourceId,
            CreatedAt = it.CreatedAt,
            UpdatedAt = it.UpdatedAt,
            Deleted = false,
            DeletedAt = null
        };

        /// <summary>
        /// Missing text and lists become empty and Status defaults to "ready". Missing timestamps
        /// become the current UTC time, so a record without UpdatedAt looks just changed.
        /// </summary>
        private static Item ToItem(WireItem w) => new Item
        {
            Id = w.Id,
            Title = w.Title ?? string.Empty,
            Content = w.Content ?? string.Empty,
            Summary = w.Summary ?? string.Empty,
            Tags = w.Tags ?? new List<string>(),
            People = w.People ?? new List<string>(),
            EventDate = w.EventDate,
            Todo = w.Todo,
            FileName = w.FileName,
            StoredName = w.StoredName,
            MimeType = w.MimeType,
            Status = w.Status ?? "ready",
            Origin = w.Origin,
            SourceId = w.SourceId,
            CreatedAt = w.CreatedAt ?? DateTime.UtcNow,
            UpdatedAt = w.UpdatedAt ?? DateTime.UtcNow
        };

        // ──────────── 标记2：参数化 endpoint（账号登录链路专用） ────────────

        /// <summary>账号链路用的固定 endpoint：server/token 在同步期间不变（不走 AuthService.SyncToken / App.Config）。</summary>
        public sealed record Endpoint(string BaseUrl, string Token, string UserId);

        // ──────────── 序列化 ────────────

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            // 保留中文原样，便于抓包看
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>供状态 UI 渲染的快照。</summary>
        public object Snapshot()
        {
            // Cursors and watermarks are read straight from _store, so they reflect the user scope
            // set by the latest round or by the constructor; times use the round-trip "o" format.
            return new
            {
                enabled = Enabled,
                syncing = IsSyncing,
                lastSyncUtc = LastSyncUtc?.ToString("o"),
                lastError = LastError,
                lastPushed = LastPushed,
                lastPulled = LastPulled,
                endpoint = BaseUrl,
                sinceSeqItems = _store.GetSeqCursor("items"),
                sinceSeqChat = _store.GetSeqCursor("chat"),
                sinceSeqFiles = _store.GetSeqCursor("files"),
                sinceSeqProfile = _store.GetSeqCursor("profile"),
                pushedItemsAt = _store.GetPushTs("items").ToString("o"),
                pushedChatAt = _store.GetPushTs("chat").ToString("o"),
                pendingDeletes = _store.CountTombstones(),
                intervalMinutes = IntervalMinutes // 周期可配，UI 可显示
            };
        }
    }
}
