/*
 * Starts the desktop app: it picks a data directory, then loads config, the database and account
 * state. It builds the shared services and exposes them as static properties, starts the local web
 * server, sync, reminder and collector engines, and shows the main window. Services are built in a
 * fixed order because later ones take earlier ones as constructor arguments: Search and Collector
 * take Memory, and LocalApi takes Memory, Search and the repo. A session change re-scopes Memory's
 * repo and sync to the new user and restarts the sync engine. On exit the engines are stopped or
 * disposed and the config is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Torveto.Services;
using Torveto.Services.Collector;
using Torveto.Services.Island;
using Torveto.Services.MultiUser;
using Torveto.Services.Reminder;
using Torveto.Services.Sync;
using Torveto.Services.Web;
using Torveto.Data;
using Torveto.Views;

namespace Torveto;

public partial class App : Application
{
    public static string DataDir { get; private set; } = string.Empty;
    public static AppConfig Config { get; private set; } = new();
    public static MemoryService Memory { get; private set; } = null!;
    public static SearchService Search { get; private set; } = null!;
    public static CollectorService Collector { get; private set; } = null!;
    public static LocalApi Api { get; private set; } = null!;
    private static WebServer? _server;

    /// <summary>
    /// While LogPath is empty, Log does nothing, so any message logged before OnStartup sets it is
    /// dropped.
    /// </summary>
    private static string LogPath = string.Empty;

    /// <summary>设备间同步引擎；后台上传/下载数据。</summary>
    public static SyncService Sync { get; private set; } = null!;

    /// <summary>定时提醒引擎；到点弹出「今天需要做的事」。</summary>
    public static ReminderService Reminder { get; private set; } = null!;

    /// <summary>灵动岛覆盖窗。</summary>
    public static IslandService Island { get; private set; } = null!;

    /// <summary>
    /// 一条待办做完了：打勾，并按剩余未办刷新/收走弹窗。
    /// </summary>
    public static void MarkReminderDone(string itemId)
    {
        // Reads Reminder into a local and returns early if it is null, so a call made before
        // startup has built the reminder service does nothing.
        var service = Reminder;
        if (service is null)
            return;
        service.Complete(itemId);
        // Recollects every pending group after the completion. If none are left, the popup closes;
        // otherwise it is shown again with only the remaining groups.
        var groups = service.Collect(includeAll: true);
        if (groups.Count == 0)
            ReminderWindow.CloseCurrent();
        else
            ReminderWindow.Present(service, groups);
    }

    private static void Log(string msg)
    {
        if (LogPath.Length == 0)
            return;
        try
        {
            // Each entry gets a time-of-day stamp to the millisecond. Any write failure is
            // swallowed, so logging never throws into its caller.
            File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n", System.Text.Encoding.UTF8);
        }
        catch (Exception) { }
    }

    public static void LogInfo(string msg) => Log(msg);

    private void OnStartup(object sender, StartupEventArgs e)
    {
        DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torveto", "Data");
        Directory.CreateDirectory(DataDir);
        // The loop stops one short of the end, so a trailing flag with no value is ignored, and
        // the last matching flag wins. For example, args ["-d", "D:\x"] match at i=0 and set
        // DataDir to the full path of D:\x. The default folder is created even when it is
        // overridden.
        for (int i = 0; i < e.Args.Length - 1; i++)
            if (e.Args[i] is "--data-dir" or "-d")
            {
                DataDir = Path.GetFullPath(e.Args[i + 1]);
                Directory.CreateDirectory(DataDir);
            }

        LogPath = Path.Combine(DataDir, "startup.log");
        Log($"启动中 dataDir={DataDir} args=[{string.Join(" | ", e.Args)}]");

        try
        {
            // Everything up to showing the window runs in one try. Any exception is logged, shown
            // in an error box, and ends the app with exit code -1, so a half-built set of services
            // never reaches the UI.
            Config = AppConfig.Load(DataDir);
            Log("配置加载完成");
            Db.Initialize(DataDir);
            Log("数据库初始化完成");
            AuthService.Initialize(DataDir);
            // 让 AI 网关请求附带当前会话的同步 token。
            if (AiService.ProxyTokenProvider is null)
                AiService.ProxyTokenProvider = () => AuthService.SyncToken;
            AuthService.ConfigureEmail(Config.EffectiveResendApiKey, Config.ResendFrom);
            AuthService.ClaimLegacyItems();
            AuthService.MigrateVectorWorkspace(DataDir);
            Log("多用户初始化完成，当前账号=" + (AuthService.CurrentUserId ?? "（未登录）"));
            Island = new IslandService(Config);
            Memory = new MemoryService(DataDir, Config);
            // The scope is set from the current session before the handler below is registered, so
            // both the initial user and every later switch reach the repo and the sync.
            Memory.Repo.ScopeUserId = AuthService.CurrentUserId;
            Memory.Sync.ScopeUserId = AuthService.CurrentUserId;
            AuthService.SessionChanged += () =>
            {
                string? uid = AuthService.CurrentUserId;
                Memory.Repo.ScopeUserId = uid;
                Memory.Sync.ScopeUserId = uid;
                Log("会话切换，数据作用域=" + (uid ?? "（未登录）"));
                // 账号切换后，同步引擎上传/拉取都走当前 token，停止旧任务防串用户。
                Sync?.Stop();
                if (Sync is not null && Sync.Enabled)
                {
                    Sync.Start();
                    Sync.RequestSync(1200);
                }
            };
            Search = new SearchService(Memory.Repo, Memory.Vectors, Memory.Ai);
            Collector = new CollectorService(Memory);
            Collector.SetSources(BuildSources());
            Log("服务构造完成");
            Api = new LocalApi(Memory, Search, Memory.Repo);
            // The port is fixed at 5174. Api.Origin is copied from the server so the main window
            // can navigate to it and confine navigation to it.
            _server = new WebServer(5174, Api.HandleAsync);
            Api.Origin = _server.Origin;
            Log($"本机接口已启动 {_server.Origin}");
            Api.StartHousekeeping();

            // 同步引擎装载。
            Sync = new SyncService(Memory)
            {
                IntervalMinutes = Math.Max(1, Config.SyncIntervalMinutes),
            };
            Api.Sync = Sync;
            Log($"同步引擎已装载 enabled={Sync.Enabled} interval={Sync.IntervalMinutes}min server={Config.AuthServerUrl}");

            // 灵动岛：同步状态变化时报给岛。
            bool lastSyncing = false;
            Sync.StateChanged += () =>
            {
                // 灵动岛：上传/下载状态。
                bool syncing = Sync.IsSyncing;
                if (syncing != lastSyncing)
                {
                    lastSyncing = syncing;
                    Island?.NotifySyncAsync(syncing, syncing ? $"上传 {Sync.LastPushed} · 下载 {Sync.LastPulled}" : "");
                }
            };
            // 同步已开启且可用时启动并立刻请求一次同步。
            if (Config.SyncEnabled && Sync.Enabled)
            {
                Sync.Start();
                Sync.RequestSync(2000);
            }
            // 启动后在后台刷新一次会话。
            AuthService.RefreshSessionInBackground();

            // 定时提醒：到点 = 今天需要做的未办事项。Due 在后台线程触发，弹窗必须回 UI 线程。
            Reminder = new ReminderService(Memory);
            Reminder.Due += groups => Dispatcher.BeginInvoke(() =>
            {
                // A failure inside the popup is logged here instead of reaching
                // OnUnhandledException.
                try { ReminderWindow.Present(Reminder, groups); }
                catch (Exception ex) { Log("提醒弹窗失败: " + ex.Message); }
            });
            Reminder.Configure(Config.ReminderEnabled, Config.ReminderIntervalMinutes);

            // The collector runs only when AutoCollect is on; RefreshSources applies the same rule
            // later.
            if (Config.AutoCollect)
                Collector.Start(Config.CollectIntervalMinutes);
            var main = new MainWindow();
            Log("主窗口构造完成");
            main.Show();
            Log("主窗口已显示");
            // 灵动岛按设置启动
            Island.StartIfEnabledAsync();
        }
        catch (Exception ex)
        {
            Log($"启动失败: {ex}");
            MessageBox.Show("启动失败：\n" + ex.Message, "拾遗", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
            return;
        }

        // 启动后后台补齐语义向量，不阻塞界面。
        _ = Task.Run(async () =>
        {
            try { await Memory.BackfillVectorsAsync(); }
            catch (Exception ex) { Log("向量回填失败: " + ex.Message); }
        });
    }

    /// <summary>
    /// Yields one source for each folder setting that is not blank, so with both blank the
    /// collector gets no sources. The sequence is lazy and is evaluated when SetSources enumerates
    /// it.
    /// </summary>
    public static IEnumerable<IMessageSource> BuildSources()
    {
        if (!string.IsNullOrWhiteSpace(Config.MeetingFolder))
            yield return new LocalFileMeetingSource(Config.MeetingFolder, Config.MeetingPattern, Config.MeetingRecursive);
        if (!string.IsNullOrWhiteSpace(Config.SmsFolder))
            yield return new LocalFileQueueSmsSource(Config.SmsFolder, Config.SmsDeleteAfterProcess);
    }

    /// <summary>
    /// Call after source settings change. It replaces the sources, then starts or stops collection
    /// to match AutoCollect.
    /// </summary>
    public static void RefreshSources()
    {
        Collector.SetSources(BuildSources());
        if (Config.AutoCollect)
            Collector.Start(Config.CollectIntervalMinutes);
        else
            Collector.Stop();
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log($"未处理异常: {e.Exception}");
        MessageBox.Show("发生未处理的错误：\n" + e.Exception.Message, "拾遗", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the app running after the warning box instead of
        // letting the dispatcher terminate it.
        e.Handled = true;
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        Sync?.Stop();
        Reminder?.Dispose();
        Island?.Dispose();
        _server?.Dispose();
        Collector?.Dispose();
        // The config is saved last, and an IOException is ignored so a locked or read-only file
        // does not break exit. Other exception types are not caught here.
        try { Config.Save(DataDir); } catch (IOException) { }
    }
}
