/*
 * Code-behind for the settings page. Refresh loads App.Config into the form controls and OnSave
 * writes them back. It also drives the sync, reminder, island and collector services held on App,
 * any of which may be null. Service events are posted through Dispatcher.BeginInvoke before they
 * touch controls. Button handlers report progress in LogBox through AppendLog, turn exceptions
 * into log lines or message boxes, and then redraw the matching status text. Refresh is meant to
 * be called from outside whenever the page is shown.
 */
using System.Windows;
using System.Windows.Controls;
using Torveto.Data;
using Torveto.Services;
using Torveto.Services.Island;
using Torveto.Services.MultiUser;
using Torveto.Services.Reminder;
using Torveto.Services.Sync;
using Microsoft.Win32;

namespace Torveto.Views;

/// <summary>
/// 设置页：填 AI 接口、采集目录、灵动岛、提醒与同步参数。
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // Each collector log line is queued on the dispatcher before it is appended to LogBox.
        App.Collector.Log += line => Dispatcher.BeginInvoke(() => AppendLog(line));
        DataDirText.Text = App.DataDir;

        // The `is { } x` pattern binds only a non-null service, so a missing sync or island
        // service simply gets no subscription.
        if (App.Sync is { } sync)
            sync.StateChanged += OnSyncStateChanged;
        if (App.Island is { } island)
            island.Changed += OnIslandChanged;
        // Unloaded detaches the same method groups that were attached above, so the services stop
        // calling into a page that has been removed.
        Unloaded += (_, _) =>
        {
            if (App.Sync is { } s) s.StateChanged -= OnSyncStateChanged;
            if (App.Island is { } i) i.Changed -= OnIslandChanged;
        };
    }

    private void OnSyncStateChanged()
        => Dispatcher.BeginInvoke(RefreshSyncStatus);

    private void OnIslandChanged()
        => Dispatcher.BeginInvoke(RefreshIslandStatus);

    /// <summary>
    /// Shows one of three states: not initialised, disabled (a local-only account), or enabled with
    /// a detail line.
    /// </summary>
    private void RefreshSyncStatus()
    {
        var sync = App.Sync;
        if (sync is null)
        {
            SyncStatusText.Text = "同步未初始化";
            SyncDetailText.Text = string.Empty;
            return;
        }

        if (!sync.Enabled)
        {
            SyncStatusText.Text = "当前账号不参与同步";
            SyncDetailText.Text = "只有登录云端账号才会同步。本机记忆库账号没有云端身份，数据全部留在本机。";
            return;
        }

        SyncStatusText.Text = sync.IsSyncing ? "正在同步…" : "同步已启用";
        // A null LastSyncUtc shows a placeholder. Otherwise the time is converted to local time,
        // e.g. "2024-05-01 09:30:00".
        var last = sync.LastSyncUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "还没同步过";
        var detail = new List<string>
        {
            $"上次同步：{last}",
            $"间隔：{sync.IntervalMinutes} 分钟",
            $"服务器：{sync.BaseUrl}",
        };
        // The error part is added only when LastError is non-blank, and the parts are joined with
        // a full-width separator.
        if (!string.IsNullOrWhiteSpace(sync.LastError)) detail.Add($"最近错误：{sync.LastError}");
        SyncDetailText.Text = string.Join("　·　", detail);
    }

    /// <summary>
    /// async void event handler: the try/catch keeps exceptions from the sync from reaching the
    /// dispatcher. A null or disabled service only shows an information box and logs nothing.
    /// </summary>
    private async void OnSyncNow(object? sender, RoutedEventArgs e)
    {
        var sync = App.Sync;
        if (sync is null || !sync.Enabled)
        {
            MessageBox.Show("当前账号不支持同步：请先用云端账号登录。", "拾遗",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AppendLog("开始同步…");
        try
        {
            // A handled failure comes back as false with LastError set, while a thrown exception
            // goes to the catch. Either way the status is redrawn afterwards.
            var ok = await sync.SyncOnceAsync();
            AppendLog(ok
                ? $"同步完成：上传 {sync.LastPushed} 条，下载 {sync.LastPulled} 条。"
                : "同步失败：" + (sync.LastError ?? "未知错误"));
        }
        catch (Exception ex)
        {
            AppendLog("同步异常：" + ex.Message);
        }
        RefreshSyncStatus();
    }

    private async void OnSyncFull(object? sender, RoutedEventArgs e)
    {
        var sync = App.Sync;
        if (sync is null || !sync.Enabled)
        {
            MessageBox.Show("当前账号不支持同步：请先用云端账号登录。", "拾遗",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Continues only on OK; Cancel or closing the box leaves the cursor as it was.
        if (MessageBox.Show(
                "强制全量重拉会把同步游标打回起点，重新比对云端全部数据。\n" +
                "本地更新过的条目不会被旧数据覆盖。\n\n继续吗？",
                "强制全量重拉", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // 先复位本地同步游标，再由同步流程负责比对覆盖
        var store = App.Memory.Sync;
        // The store scope is set before ResetSince, and the ordinary SyncOnceAsync pass then runs
        // from the reset cursor.
        store.ScopeUserId = AuthService.CurrentUserId;
        store.ResetSince();

        AppendLog("已重置同步游标，开始全量比对…");
        try
        {
            var ok = await sync.SyncOnceAsync();
            AppendLog(ok
                ? $"全量比对完成：上传 {sync.LastPushed} 条，下载 {sync.LastPulled} 条。"
                : "全量比对失败：" + (sync.LastError ?? "未知错误"));
        }
        catch (Exception ex)
        {
            AppendLog("全量比对异常：" + ex.Message);
        }
        RefreshSyncStatus();
    }

    /// <summary>打开设置时由外部刷新表单。</summary>
    public void Refresh()
    {
        // Overwrites every field from the config, so any unsaved edits in the form are lost.
        var cfg = App.Config;
        BaseUrlBox.Text = cfg.BaseUrl;
        ApiKeyBox.Text = cfg.ApiKey;
        ModelBox.Text = cfg.Model;
        EmbedBox.Text = cfg.EmbeddingModel;
        MeetingFolderBox.Text = cfg.MeetingFolder;
        MeetingPatternBox.Text = cfg.MeetingPattern;
        SmsFolderBox.Text = cfg.SmsFolder;
        IntervalBox.Text = cfg.CollectIntervalMinutes.ToString();
        RecursiveCheck.IsChecked = cfg.MeetingRecursive;
        AutoCollectCheck.IsChecked = cfg.AutoCollect;

        // The hint follows cfg.AiEnabled, not whether the key box currently has text.
        AiHint.Text = cfg.AiEnabled
            ? "语义检索已启用。转写、摘要、Embedding 全部走这里配置的 API，不使用本地模型。"
            : "API Key 为空，问答会退化为关键词匹配。装上时已经内置了默认接口，清空这里才会关掉语义检索。";

        // 同步
        SyncIntervalBox.Text = cfg.SyncIntervalMinutes.ToString();

        // 提醒
        ReminderCheck.IsChecked = cfg.ReminderEnabled;

        // 灵动岛
        IslandCheck.IsChecked = cfg.IslandEnabled;
        IslandAutoStartCheck.IsChecked = cfg.IslandAutoStart;
        IslandPathBox.Text = cfg.IslandPath;

        RefreshReminderHint();
        RefreshSyncStatus();
        RefreshIslandStatus();
    }

    private void RefreshReminderHint()
    {
        if (App.Reminder is null) { ReminderHint.Text = "提醒未初始化。"; return; }
        var pending = App.Memory.Repo.OpenTodos().Count;
        var last = App.Reminder.LastFiredUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "还没弹过";
        ReminderHint.Text = App.Reminder.Enabled
            ? $"已开启（AI 自动决定频率）；提醒中的待办 {pending} 项；上次提醒：{last}。"
            : $"提醒已关闭；待办 {pending} 项。";
    }

    private void OnRemindNow(object? sender, RoutedEventArgs e)
    {
        if (App.Reminder is null)
        {
            MessageBox.Show("提醒未初始化。", "拾遗", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // With includeAll false, an empty result shows an information box and opens no window.
        var groups = App.Reminder.Collect(includeAll: false);
        if (groups.Count == 0)
        {
            MessageBox.Show("现在没有待办可提醒。\n（在对话里说要做什么、或直接记一条带待办的记忆，就会出现在这里）",
                "拾遗", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ReminderWindow.Present(App.Reminder, groups);
        // The hint is recomputed after the window is presented.
        RefreshReminderHint();
    }

    private async void OnTestAi(object? sender, RoutedEventArgs e)
    {
        AppendLog("正在测试 AI 连接…");
        try
        {
            // PingAsync returns a tuple; the elapsed milliseconds are logged in both the success
            // and the failure branch.
            var (ok, ms, message) = await App.Memory.Ai.PingAsync();
            AppendLog(ok
                ? $"AI 可用：{ms} ms（模型 {App.Config.Model}），模型返回「{message}」"
                : $"AI 不可用（{ms} ms）：{message}");
        }
        catch (Exception ex)
        {
            AppendLog("AI 测试异常：" + ex.Message);
        }
    }

    private void OnPickMeeting(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择会议记录文件夹" };
        // ShowDialog returns true only when the user confirms; cancelling leaves the text box
        // unchanged.
        if (dialog.ShowDialog() == true)
            MeetingFolderBox.Text = dialog.FolderName;
    }

    private void OnPickSms(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择短信转发文件夹" };
        if (dialog.ShowDialog() == true)
            SmsFolderBox.Text = dialog.FolderName;
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        var cfg = App.Config;
        cfg.BaseUrl = BaseUrlBox.Text.Trim();
        cfg.ApiKey = ApiKeyBox.Text.Trim();
        cfg.Model = ModelBox.Text.Trim();
        cfg.EmbeddingModel = EmbedBox.Text.Trim();
        cfg.MeetingFolder = MeetingFolderBox.Text.Trim();
        // Text fields are trimmed, and a blank pattern falls back to "*.txt".
        cfg.MeetingPattern = string.IsNullOrWhiteSpace(MeetingPatternBox.Text) ? "*.txt" : MeetingPatternBox.Text.Trim();
        cfg.SmsFolder = SmsFolderBox.Text.Trim();
        cfg.MeetingRecursive = RecursiveCheck.IsChecked == true;
        cfg.AutoCollect = AutoCollectCheck.IsChecked == true;
        // The value is accepted only if it parses and is at least 1. Input such as "0", "-5" or
        // "abc" silently keeps the previous interval, and the later Refresh puts that value back
        // in the box.
        if (int.TryParse(IntervalBox.Text.Trim(), out var minutes) && minutes >= 1)
            cfg.CollectIntervalMinutes = minutes;

        if (int.TryParse(SyncIntervalBox.Text.Trim(), out var syncInterval) && syncInterval >= 1)
        {
            cfg.SyncIntervalMinutes = syncInterval;
            // A valid sync interval is also pushed to the running service right away, before the
            // config is saved.
            if (App.Sync is not null) App.Sync.IntervalMinutes = syncInterval;
        }

        cfg.ReminderEnabled = ReminderCheck.IsChecked == true;
        // The reminder interval comes from the config, because the form has no field for it.
        App.Reminder?.Configure(cfg.ReminderEnabled, cfg.ReminderIntervalMinutes);

        // 灵动岛
        cfg.IslandEnabled = IslandCheck.IsChecked == true;
        cfg.IslandAutoStart = IslandAutoStartCheck.IsChecked == true;
        cfg.IslandPath = IslandPathBox.Text.Trim();

        // The config object is already changed in memory at this point. An exception from Save,
        // RefreshSources or ApplyAsync shows a warning and skips Refresh, so the form keeps what
        // was typed.
        try
        {
            cfg.Save(App.DataDir);
            App.RefreshSources();
            if (App.Island is { } island) await island.ApplyAsync();
            Refresh();
            MessageBox.Show("设置已保存。", "拾遗", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存失败：" + ex.Message, "拾遗", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnCollectNow(object? sender, RoutedEventArgs e)
    {
        AppendLog("开始手动采集…");
        try
        {
            // total is the number of items stored in this cycle; 0 gives the "nothing new"
            // message.
            var total = await App.Collector.RunCycleAsync();
            AppendLog(total > 0 ? $"采集完成，共入库 {total} 条。" : "采集完成，没有新的消息。");
        }
        catch (Exception ex)
        {
            AppendLog("采集失败：" + ex.Message);
        }
    }

    private void RefreshIslandStatus()
    {
        var service = App.Island;
        if (service is null)
        {
            IslandStatusText.Text = "灵动岛未初始化。";
            return;
        }
        var text = service.Status;
        // A non-blank LastError is appended in parentheses after the status text.
        if (!string.IsNullOrWhiteSpace(service.LastError))
            text += "（" + service.LastError + "）";
        IslandStatusText.Text = text;
        // The path box shows the executable the service finds, falling back to the configured path
        // when FindExecutable returns null. This replaces whatever was typed in the box.
        IslandPathBox.Text = service.FindExecutable() ?? App.Config.IslandPath;
    }

    private async void OnIslandStart(object? sender, RoutedEventArgs e)
    {
        // The island buttons do nothing, with no message, when the service is missing.
        if (App.Island is null) return;
        await App.Island.StartAsync();
        RefreshIslandStatus();
    }

    private async void OnIslandStop(object? sender, RoutedEventArgs e)
    {
        if (App.Island is null) return;
        await App.Island.StopAsync();
        RefreshIslandStatus();
    }

    private async void OnIslandTest(object? sender, RoutedEventArgs e)
    {
        if (App.Island is null) return;
        var ok = await App.Island.TestAsync();
        if (!ok) MessageBox.Show("灵动岛测试失败：请确认 NSD 已安装并正在运行。", "拾遗",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        RefreshIslandStatus();
    }

    private async void OnIslandOpen(object? sender, RoutedEventArgs e)
    {
        if (App.Island is null) return;
        var ok = await App.Island.OpenPanelAsync();
        if (!ok) MessageBox.Show("没有找到 NetSpeed Dynamic Pro。请点“选择程序…”指定路径。", "拾遗",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        RefreshIslandStatus();
    }

    private void OnPickIsland(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 NetSpeed Dynamic Pro",
            Filter = "NetSpeed Dynamic Pro|*.exe|所有文件|*.*",
            CheckFileExists = true,
        };
        // The chosen path goes straight into App.Config in memory; it is written to disk only on
        // the next save.
        if (dialog.ShowDialog() == true)
        {
            IslandPathBox.Text = dialog.FileName;
            App.Config.IslandPath = dialog.FileName;
        }
    }

    private void AppendLog(string line)
    {
        // Each line gets a local HH:mm:ss stamp, and scrolling to the end keeps the newest line
        // visible.
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}\n");
        LogBox.ScrollToEnd();
    }
}
