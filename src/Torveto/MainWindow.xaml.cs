/*
 * Hosts the app's web UI in a WebView2 control pointed at the local API origin, and bridges the
 * page to native features. After loading, it sizes and centers the window, creates a WebView2
 * environment under the data directory, and blocks navigation outside the origin. New-window
 * requests go to the system browser, and a handler listens for JSON messages from the page. Those
 * messages drive recording, file export, external links and opening the data folder, each
 * marshalled to the UI thread through Dispatcher. GoTo lets the island switch views by setting
 * location.hash, and closing the window releases the recorder.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Torveto.Services;

namespace Torveto;

public partial class MainWindow : Window
{
    // 灵动岛状态名到网页视图（location.hash）的映射；首页对应空 hash。
    private static readonly Dictionary<string, string> ViewToHash =
        new(StringComparer.Ordinal)
        {
            ["home"] = "", ["library"] = "library", ["chat"] = "ask", ["digest"] = "digest",
            ["settings"] = "settings", ["record"] = "record",
        };

    /// <summary>把网页跳到指定视图（灵动岛入口）。key 用灵动岛状态名；未知视图记日志后忽略。</summary>
    public void GoTo(string key)
    {
        if (!ViewToHash.TryGetValue(key, out string? target))
        {
            App.LogInfo("未知视图名: " + key);
            return;
        }
        try
        {
            // 空 hash 会清掉 location.hash（回到默认视图）。
            string js = target.Length == 0 ? "location.hash = '';" : "location.hash = '" + target + "';";
            // CoreWebView2 is null until InitWebViewAsync finishes; a jump requested before then
            // is skipped without error.
            Web.CoreWebView2?.ExecuteScriptAsync(js);
        }
        catch (Exception ex)
        {
            App.LogInfo("跳转失败 " + key + ": " + ex.Message);
        }
    }

    private string _origin = string.Empty;
    // 全场景录音的宿主（麦克风）。
    private Services.Meeting.RecordingHost? _recorder;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Width=1380/Height=900 是设计 DIP 尺寸；超出工作区时缩小，再在工作区内居中。
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // dpi appears only in the log line; a non-positive reading is logged as 1.
        if (dpi <= 0) dpi = 1;
        Rect wa = SystemParameters.WorkArea;
        // On a 1366x728 work area, 1380 exceeds 1297.7, so Width becomes 1256.72. Likewise 900
        // exceeds 691.6, so Height becomes 655.2. On a 1920x1040 work area, both checks fail and
        // only centering applies, giving Left = 270.
        if (ActualWidth > wa.Width * 0.95) Width = wa.Width * 0.92;
        if (ActualHeight > wa.Height * 0.95) Height = wa.Height * 0.9;
        Left = wa.Left + (wa.Width - Width) / 2;   // 刚缩小时 ActualWidth 还是旧尺寸
        Top = wa.Top + (wa.Height - Height) / 2;
        App.LogInfo($"居中: dpi={dpi:F2} size={ActualWidth:F0}x{ActualHeight:F0} left={Left:F0} top={Top:F0}");
        // App.Api is created during startup before this window exists, so its origin is available
        // here.
        _origin = App.Api.Origin;
        await InitWebViewAsync();
    }

    private async Task InitWebViewAsync()
    {
        try
        {
            // The browser profile lives under the data directory, so each --data-dir gets its own
            // profile.
            string userFolder = System.IO.Path.Combine(App.DataDir, "webview2");
            System.IO.Directory.CreateDirectory(userFolder);
            var env = await CoreWebView2Environment.CreateAsync(null, userFolder);
            await Web.EnsureCoreWebView2Async(env);

            var core = Web.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = true;
            // Only about:blank and URLs starting with the local origin, compared
            // case-insensitively, may load. Everything else is cancelled and logged.
            core.NavigationStarting += (_, args) =>
            {
                if (args.Uri == "about:blank")
                    return;
                if (args.Uri.StartsWith(_origin, StringComparison.OrdinalIgnoreCase))
                    return;
                args.Cancel = true;
                App.LogInfo("拦截越界跳转: " + args.Uri);
            };
            core.NewWindowRequested += (_, args) =>
            {
                // The app never opens a second WebView window. The URL is passed to OpenInBrowser,
                // which opens only http or https links.
                args.Handled = true;
                OpenInBrowser(args.Uri);
            };
            core.WebMessageReceived += OnWebMessage;

            // 全场景录音的宿主：消息回发给网页。
            _recorder = new Services.Meeting.RecordingHost(
                json => Web.CoreWebView2?.PostWebMessageAsJson(json), Dispatcher);

            // Passes App.Api.LocalToken to the page as the query parameter k, escaped so any
            // character survives in the URL.
            string url = _origin + "?k=" + Uri.EscapeDataString(App.Api.LocalToken);
            core.Navigate(url);
            App.LogInfo("WebView2 已导航到 " + _origin);
        }
        catch (Exception ex)
        {
            // Any failure leaves the window open, with the loading text replaced by a runtime
            // install hint and the error message.
            App.LogInfo($"WebView2 初始化失败: {ex}");
            LoadingText.Text = "打不开界面：这台机器缺少 Microsoft Edge WebView2 运行时。\n"
                + "去微软官网安装「WebView2 Runtime」后重新打开拾遗。\n\n（" + ex.Message + "）";
            LoadingText.TextWrapping = TextWrapping.Wrap;
            LoadingText.MaxWidth = 560;
            LoadingText.HorizontalAlignment = HorizontalAlignment.Center;
            LoadingText.TextAlignment = TextAlignment.Center;
        }
    }

    // 网页 → 宿主消息。
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Expects a JSON object with a string "type" plus type-specific fields. A missing type
            // falls to the default branch and is logged. Bad JSON, or a GetString call on a
            // non-string value, lands in the catch below.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            string? type = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "record-start":
                case "record-stop":
                    // 录音命令到 UI 线程上执行。
                    Dispatcher.BeginInvoke(() => _recorder?.HandleCommand(type));
                    break;
                case "export-file":
                    // Both name and content must be present, or the message is ignored. A null
                    // name falls back to the default export file name.
                    if (doc.RootElement.TryGetProperty("name", out var n) &&
                        doc.RootElement.TryGetProperty("content", out var c))
                    {
                        string name = n.GetString() ?? "torveto-export.md";
                        string content = c.GetString() ?? string.Empty;
                        string? mime = doc.RootElement.TryGetProperty("mime", out var m) ? m.GetString() : null;
                        Dispatcher.BeginInvoke(() => ExportFile(name, content, mime));
                    }
                    break;
                case "open-external":
                    // A missing or empty url is ignored.
                    if (doc.RootElement.TryGetProperty("url", out var u)
                        && u.GetString() is { Length: > 0 } url)
                        Dispatcher.BeginInvoke(() => OpenInBrowser(url));
                    break;
                case "open-data-dir":
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Opens the data directory through the shell.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.DataDir) { UseShellExecute = true }); }
                        catch (Exception ex) { App.LogInfo("打开数据目录失败: " + ex.Message); }
                    });
                    break;
                default:
                    App.LogInfo("未知的网页消息: " + type);
                    break;
            }
        }
        catch (Exception ex)
        {
            App.LogInfo("解析网页消息失败: " + ex.Message);
        }
    }

    private void ExportFile(string name, string content, string? mime)
    {
        try
        {
            // The name is reduced to its last segment, invalid characters become '_', and blank
            // names fall back to the default. For example, "notes/a?b" becomes "a?b", then "a_b",
            // then "a_b.md" once the extension is added.
            name = System.IO.Path.GetFileName(string.IsNullOrWhiteSpace(name) ? "torveto-export.md" : name);
            foreach (char ch in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            if (string.IsNullOrWhiteSpace(name)) name = "torveto-export.md";
            if (!System.IO.Path.HasExtension(name)) name += ".md";
            bool json = System.IO.Path.GetExtension(name).Equals(".json", StringComparison.OrdinalIgnoreCase);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = name, AddExtension = true, OverwritePrompt = true,
                Filter = json ? "JSON (*.json)|*.json|所有文件 (*.*)|*.*" : "Markdown (*.md)|*.md|所有文件 (*.*)|*.*",
            };
            if (dialog.ShowDialog(this) != true)
                return;
            // Files ending in .json are written as UTF-8 without a BOM; all others get a BOM.
            System.IO.File.WriteAllText(dialog.FileName, content, new System.Text.UTF8Encoding(!json));
            App.LogInfo("导出文件已保存：" + dialog.FileName);
            // Opens Explorer with the saved file selected.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + dialog.FileName + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            App.LogInfo("导出文件失败: " + ex.Message);
            MessageBox.Show(this, "导出失败：" + ex.Message, "拾遗", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenInBrowser(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;
        string scheme = uri.Scheme;
        if (scheme != "http" && scheme != "https")
            return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.LogInfo("打开外链失败: " + ex.Message);
        }
    }

    // 窗口关闭时收掉全场景录音的麦克风（否则进程退出前麦克风可能还占着）。
    protected override void OnClosed(EventArgs e)
    {
        var recorder = _recorder;
        if (recorder != null)
        {
            // The field is cleared before disposing so the recorder cannot be used again. The wait
            // is capped at three seconds so a slow release cannot hold up closing.
            _recorder = null;
            try { recorder.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3)); }
            catch { /* 释放失败不连累退出 */ }
        }
        base.OnClosed(e);
    }
}
