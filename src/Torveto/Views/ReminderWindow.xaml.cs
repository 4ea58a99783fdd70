/*
 * Shows a reminder window listing today's items by category, with buttons on each item. Present
 * keeps at most one instance in _current: it reuses the open window by swapping in the new service
 * and groups and re-rendering, or else creates and shows one. Snooze and rating buttons call the
 * service and then Refresh, which re-collects the items and either re-renders or closes the window
 * once nothing is left.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torveto.Services.Reminder;

namespace Torveto.Views;

/// <summary>
/// 提醒弹窗：按分类列出今天需要做的事，每条可「做完了」「推迟」和评价完成情况。
/// 全程只有一个窗口：再次到点时刷新已开的那个。
/// </summary>
public partial class ReminderWindow
{
    private static ReminderWindow? _current;

    private ReminderService _service;
    private IReadOnlyList<ReminderGroup> _groups;

    private ReminderWindow(ReminderService service, IReadOnlyList<ReminderGroup> groups)
    {
        InitializeComponent();
        _service = service;
        _groups = groups;
        // _current is cleared only if it still points at this window, so closing an older instance
        // cannot wipe out a newer one.
        Closed += (_, _) => { if (_current == this) _current = null; };
        Render();
    }

    /// <summary>弹出提醒窗；已开着就换成新的内容并拉到前面。</summary>
    public static void Present(ReminderService service, IReadOnlyList<ReminderGroup> groups)
    {
        // Reuse does not call Show again, because swapping the fields and re-rendering is enough
        // for a window that is still open.
        if (_current is { } open)
        {
            open._service = service;
            open._groups = groups;
            open.Render();
        }
        else
        {
            _current = new ReminderWindow(service, groups);
            _current.Show();
        }
        // A minimized window is restored first so that Activate brings it into view.
        if (_current.WindowState == WindowState.Minimized)
            _current.WindowState = WindowState.Normal;
        _current.Activate();
    }

    /// <summary>收走提醒窗（没有剩余待办时）。</summary>
    public static void CloseCurrent() => _current?.Close();

    private void Render()
    {
        int total = _groups.Sum(g => g.Items.Count);
        HeaderText.Text = $"今天需要做的事（{total} 项）";
        // Render runs again on reuse and after every action, so without clearing first the cards
        // would pile up.
        GroupList.Children.Clear();
        foreach (var group in _groups)
        {
            GroupList.Children.Add(new TextBlock
            {
                Text = group.Category,
                Style = (Style)FindResource("Eyebrow"),
                Margin = new Thickness(0, 6, 0, 6),
            });
            foreach (var entry in group.Items)
                GroupList.Children.Add(BuildEntry(entry));
        }
    }

    private Border BuildEntry(ReminderItem entry)
    {
        var item = entry.Item;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.Title) ? item.Todo : item.Title,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        if (!string.IsNullOrWhiteSpace(item.Todo))
            panel.Children.Add(new TextBlock
            {
                Text = "✓ " + item.Todo,
                Foreground = (Brush)FindResource("Ok"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        var when = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.EventDate)) when.Add("日期 " + item.EventDate);
        // ToLocalTime treats an Unspecified value as UTC. For example, 01:30 UTC shows as 09:30 on
        // a UTC+8 machine, prefixed with month and day.
        if (entry.NextAt is DateTime next) when.Add("下次提醒 " + next.ToLocalTime().ToString("M月d日 HH:mm"));
        if (when.Count > 0)
            panel.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", when),
                FontSize = 11,
                Foreground = (Brush)FindResource("Muted"),
                Margin = new Thickness(0, 4, 0, 0),
            });

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Marking an item done goes through App.MarkReminderDone and does not call Refresh here,
        // unlike the snooze and rating buttons.
        actions.Children.Add(ActionButton("做完了", () => App.MarkReminderDone(item.Id)));
        actions.Children.Add(ActionButton("30 分钟后", () => SnoozeAndRefresh([item.Id], 30)));
        // 24 * 60 gives 1440 minutes, a delay of a full day passed to Snooze rather than a fixed
        // time tomorrow.
        actions.Children.Add(ActionButton("明天再说", () => SnoozeAndRefresh([item.Id], 24 * 60)));
        // Each foreach iteration gets its own rating variable, so every button's lambda sends its
        // own label.
        foreach (var rating in new[] { "做成了", "一般", "没做成" })
            actions.Children.Add(ActionButton(rating, () => RateAndRefresh(item.Id, rating)));
        panel.Children.Add(actions);

        return new Border
        {
            Style = (Style)FindResource("CardBox"),
            Margin = new Thickness(0, 0, 0, 10),
            Child = panel,
        };
    }

    private static Button ActionButton(string text, Action onClick)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 4) };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void SnoozeAndRefresh(IEnumerable<string> ids, int minutes)
    {
        _service.Snooze(ids, minutes);
        Refresh();
    }

    private void RateAndRefresh(string id, string rating)
    {
        _service.Rate(id, rating);
        Refresh();
    }

    /// <summary>操作后按剩余未办刷新；都处理完了就关窗。</summary>
    private void Refresh()
    {
        // An empty result closes the window, and the Closed handler then clears _current.
        var groups = _service.Collect(includeAll: true);
        if (groups.Count == 0)
            Close();
        else
        {
            _groups = groups;
            Render();
        }
    }

    private void OnSnoozeAll(object sender, RoutedEventArgs e)
        => SnoozeAndRefresh(_groups.SelectMany(g => g.Items).Select(x => x.Item.Id).ToList(), 30);

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
