/*
 * Manages an external island executable and sends it activity notices through the local HTTP
 * client. Each operation first probes the API; only if it does not answer is the executable
 * located, launched, and polled until the API is ready. Status and LastError change only through
 * SetStatus, which raises Changed. The notify methods return quietly when the feature is disabled
 * and log instead of throwing; a refused create falls back to an update. StopAsync kills the
 * process this service started and then any running process whose path matches the located
 * executable.
 */
namespace Torveto.Services.Island;

/// <summary>
/// 集成 netspeed-dynamic.exe 灵动岛活动模块。
/// 安装包随拾遗一起发布，应用启动时按配置拉起；Activity API 只监听本机端口。
/// </summary>
public sealed class IslandService : IDisposable
{
    private const string ExeName = "NetSpeedDynamicPro.exe";
    private readonly AppConfig _config;
    /// <summary>
    /// Handle of the process this service launched; disposed and replaced on each launch, and
    /// cleared by StopAsync and Dispose.
    /// </summary>
    private System.Diagnostics.Process? _started;
    private bool _disposed;
    private readonly NetSpeedIslandClient _client = new();

    public string Status { get; private set; } = "等待连接";
    public bool Enabled => _config.IslandEnabled;
    public bool AutoStart => _config.IslandAutoStart;
    public string? LastError { get; private set; }

    public IslandService(AppConfig config)
    {
        _config = config;
        Status = config.IslandEnabled ? "等待连接" : "已关闭";
    }

    public event Action? Changed;
    private void SetStatus(string status, string? error = null)
    {
        Status = status; LastError = error;
        // Listener exceptions are swallowed so a faulty subscriber cannot break the operation that
        // changed the status.
        try { Changed?.Invoke(); } catch { }
    }

    public async Task StartIfEnabledAsync()
    {
        if (!_config.IslandEnabled) { SetStatus("已关闭"); return; }
        // With auto-start off, this only reports whether an instance is already answering; nothing
        // is launched.
        if (!_config.IslandAutoStart) { var running = await _client.IsAvailableAsync(); SetStatus(running ? "灵动岛运行中" : "已启用，未自动启动"); return; }
        await StartAsync();
    }

    public async Task ApplyAsync()
    {
        if (!_config.IslandEnabled) { await StopAsync(); return; }
        await StartAsync();
    }

    public Task<bool> IsRunningAsync() => _client.IsAvailableAsync();

    public async Task<bool> StartAsync()
    {
        // An instance that already answers is reused, whoever started it.
        if (await _client.IsAvailableAsync()) { SetStatus("灵动岛运行中"); return true; }
        var exe = FindExecutable();
        if (exe is null) { SetStatus("未找到 NetSpeed Dynamic Pro，请重新安装拾遗", "island executable not found"); return false; }
        try
        {
            var dir = Path.GetDirectoryName(exe);
            var info = new System.Diagnostics.ProcessStartInfo { FileName = exe, WorkingDirectory = dir, UseShellExecute = true };
            _started?.Dispose();
            _started = System.Diagnostics.Process.Start(info);
            SetStatus("正在启动灵动岛…");
            // Polls every 250 ms up to 40 times, giving the API about 10 seconds to come up; the
            // loop stops early if the launched process has exited.
            for (var i = 0; i < 40; i++)
            {
                await Task.Delay(250);
                if (await _client.IsAvailableAsync()) { SetStatus("灵动岛运行中"); return true; }
                if (_started is { HasExited: true }) break;
            }
            SetStatus("灵动岛启动超时", "activity API did not become ready");
            return false;
        }
        catch (Exception ex)
        {
            SetStatus("灵动岛启动失败", ex.Message); App.LogInfo("灵动岛启动失败: " + ex.Message); return false;
        }
    }

    public async Task StopAsync()
    {
        try
        {
            // Kill(true) also ends the started process's child tree; errors such as an already
            // exited process are ignored.
            if (_started is { HasExited: false }) _started.Kill(true);
        }
        catch { }
        try
        {
            // 兜底：仅关闭由拾遗路径拉起的灵动岛实例。
            var exe = FindExecutable();
            if (exe is not null)
                foreach (var proc in System.Diagnostics.Process.GetProcesses())
                {
                    try
                    {
                        var path = proc.MainModule?.FileName;
                        // Full paths are compared case-insensitively; processes whose module path
                        // cannot be read throw and are skipped by the inner catch.
                        if (path is not null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                            proc.Kill(true);
                    }
                    catch { }
                    finally { proc.Dispose(); }
                }
        }
        catch { }
        _started?.Dispose();
        _started = null;
        await Task.Delay(300);
        SetStatus(_config.IslandEnabled ? "已启用，灵动岛未运行" : "已关闭");
    }


    public async Task<bool> TestAsync()
    {
        if (!await StartAsync()) return false;
        // The id carries the current Unix time in milliseconds, so each test creates a new
        // activity rather than colliding with an earlier one.
        var id = $"torveto-test-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        bool ok;
        try { ok = await _client.CreateAsync(new IslandActivity(id, "拾遗已连接", "这是一条来自拾遗的灵动岛测试消息", "接入", "#2F6BFF", null, 6000, 100)); }
        catch (Exception) { ok = false; } // 检查之后灵动岛停了或超时
        SetStatus(ok ? "测试消息已发送" : "测试消息发送失败", ok ? null : "activity request failed");
        return ok;
    }

    public async Task NotifyRecordSavedAsync(string title, string recordId)
    {
        if (!_config.IslandEnabled) return;
        try
        {
            // Starts the island on demand; if it neither answers nor can be started, the notice is
            // dropped without logging.
            if (!await _client.IsAvailableAsync() && !await StartAsync()) return;
            // The id comes from the record id, so saving the same record again fails on create and
            // becomes an update.
            var id = "torveto-record-" + recordId;
            var activity = new IslandActivity(id, "拾遗收纳了一条记忆", Trim(title, 32), "记忆", "#2F6BFF", null, 5000, 10);
            if (!await _client.CreateAsync(activity))
                await _client.UpdateAsync(activity);
        }
        catch (Exception ex) { App.LogInfo("灵动岛推送失败: " + ex.Message); }
    }

    public async Task NotifySyncAsync(bool started, string detail = "")
    {
        if (!_config.IslandEnabled) return;
        try
        {
            if (!await _client.IsAvailableAsync() && !await StartAsync()) return;
            if (started)
            {
                // All sync notices share one fixed id, so a second start updates the existing
                // activity and the finish call deletes it.
                var activity = new IslandActivity("torveto-sync", "拾遗正在同步", string.IsNullOrWhiteSpace(detail) ? "记忆、附件与关系" : Trim(detail, 36), "同步", "#12B76A", null, 30_000, 20);
                if (!await _client.CreateAsync(activity)) await _client.UpdateAsync(activity);
            }
            else await _client.DeleteAsync("torveto-sync");
        }
        catch (Exception ex) { App.LogInfo("灵动岛同步提示失败: " + ex.Message); }
    }
    public async Task<bool> OpenPanelAsync()
    {
        var exe = FindExecutable();
        if (exe is null) { SetStatus("未找到 NetSpeed Dynamic Pro", "island executable not found"); return false; }
        // Launches the executable directly whether or not the API already answers; success means
        // only that the launch did not throw.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true }); SetStatus("已打开灵动岛控制台"); return true; }
        catch (Exception ex) { SetStatus("打开灵动岛失败", ex.Message); return false; }
    }

    /// <summary>
    /// Candidates are gathered in priority order: configured path, the app's island folder, install
    /// folders under local app data and both Program Files roots, a registry value, then paths of
    /// running processes with matching names. The first existing one is returned as a full path, or
    /// null if none exists.
    /// </summary>
    public string? FindExecutable()
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(_config.IslandPath)) candidates.Add(_config.IslandPath);
        var baseDir = AppContext.BaseDirectory;
        candidates.Add(Path.Combine(baseDir, "island", ExeName));
        candidates.Add(Path.Combine(baseDir, "island", "netspeed-dynamic.exe"));
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        foreach (var root in new[] { local, pf, pfx86 })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            candidates.Add(Path.Combine(root, "NetSpeed Dynamic Pro", "NetSpeed Dynamic Pro.exe"));
            candidates.Add(Path.Combine(root, "NetSpeed Dynamic Pro", "netspeed-dynamic.exe"));
            candidates.Add(Path.Combine(root, "Programs", "NetSpeed Dynamic Pro", "NetSpeed Dynamic Pro.exe"));
        }

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Torveto\Recollect");
            if (key?.GetValue("IslandPath") is string s && File.Exists(s)) candidates.Add(s);
        }
        catch { }
        try
        {
            foreach (var proc in System.Diagnostics.Process.GetProcesses())
                try
                {
                    var name = proc.ProcessName;
                    if (name.Contains("NetSpeed", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("netspeed-dynamic", StringComparison.OrdinalIgnoreCase))
                    {
                        var path = proc.MainModule?.FileName;
                        if (path is not null) candidates.Add(path);
                    }
                }
                catch { }
                finally { proc.Dispose(); }
        }
        catch { }

        foreach (var c in candidates)
            try { if (!string.IsNullOrWhiteSpace(c) && File.Exists(c)) return Path.GetFullPath(c); }
            catch { }
        return null;
    }

    private static string Trim(string value, int max)
    {
        value = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Newlines become spaces first; with max 32, a 40-character title becomes its first 32
        // characters plus an ellipsis, 33 in all.
        return value.Length <= max ? value : value[..max] + "…";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Only releases the handle; unlike StopAsync, a launched island keeps running after
        // disposal.
        _started?.Dispose();
        _started = null;
    }
}
