/*
 * Shows a one-week digest, drawn in full by each Refresh call; the constructor does not populate
 * it. Refresh loads items created in the last seven days and counts those with a to-do. It fills
 * the period and summary text and draws seven bars from per-day counts, normalised to the busiest
 * day. It then lists the to-do items and all recent items as cards. OpenDetail opens an item and
 * redraws the whole digest when the dialog returns true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Torveto.Models;

namespace Torveto.Views;

/// <summary>
/// 简报视图：近一周收集数、每日柱条、待办摘录和本周条目列表。
///
/// 柱条是手画的 —— ChartGrid 摆 7 个等宽列，每列一个底部贴边的 Border，
/// 高度按最大值归一化；LabelGrid 放对应日期。
/// </summary>
public partial class DigestView : UserControl
{
    public DigestView()
    {
        InitializeComponent();
    }

    /// <summary>重新查库并重画整个简报。</summary>
    public void Refresh()
    {
        // The window starts seven days before the current UTC time, and the period label converts
        // it to local time.
        var since = DateTime.UtcNow.AddDays(-7);
        var recent = App.Memory.Repo.Since(since, 500);
        var todo = recent.Where(i => !string.IsNullOrWhiteSpace(i.Todo)).ToList();

        PeriodText.Text = $"{since.ToLocalTime():yyyy年M月d日} — {DateTime.Now:yyyy年M月d日}";
        SummaryText.Text = recent.Count == 0
            ? "过去一周还没有收集内容。"
            : $"过去一周收集了 {recent.Count} 条记忆，其中 {todo.Count} 件有待办。";

        // 近 7 天每日收集数柱条 —— 让这个"简报"一眼看出你攒了多少东西
        var counts = App.Memory.Repo.DailyCounts(since)
            .ToDictionary(d => d.Day, d => d.Count);
        // The floor of 1 keeps the division below safe on an empty week; with no data, max is 1
        // and every bar gets the minimum height.
        int max = Math.Max(1, counts.Values.DefaultIfEmpty(0).Max());

        ChartGrid.Children.Clear();
        LabelGrid.Children.Clear();
        for (int i = 0; i < 7; i++)
        {
            // i = 0 is six days before today and i = 6 is today. Counts are looked up by a
            // "yyyy-MM-dd" string key, so days with no entry count as 0.
            var day = DateTime.Today.AddDays(i - 6);
            var count = counts.GetValueOrDefault(day.ToString("yyyy-MM-dd"));

            var cell = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
            // Bars scale to 100 units against max, with a floor of 4. For example, with max 8 a
            // count of 2 gives a height of 25, while an empty day gets 4 in the Line colour.
            var bar = new Border
            {
                Height = Math.Max(4, 100.0 * count / max),
                CornerRadius = new CornerRadius(5, 5, 0, 0),
                Background = (Brush)FindResource(count > 0 ? "Accent" : "Line"),
                Margin = new Thickness(10, 0, 10, 0),
                ToolTip = $"{day:M月d日}：{count} 条",
            };
            cell.Children.Add(bar);
            Grid.SetColumn(cell, i);
            ChartGrid.Children.Add(cell);

            LabelGrid.Children.Add(new TextBlock
            {
                Text = day.ToString("M/d"),
                FontSize = 10, Foreground = (Brush)FindResource("Muted"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        // 待办摘录 —— 复用首页卡片渲染，整卡可点开详情
        TodoList.Items.Clear();
        foreach (var item in todo)
            TodoList.Items.Add(ItemCard.Build(item, OpenDetail, 300));
        NoTodoText.Visibility = todo.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        WeekList.Items.Clear();
        foreach (var item in recent)
            WeekList.Items.Add(ItemCard.Build(item, OpenDetail, 300));
        EmptyPanel.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenDetail(Item item)
    {
        var win = new ItemDetailWindow(item) { Owner = Window.GetWindow(this) };
        // Only a true dialog result triggers the full requery and redraw.
        if (win.ShowDialog() == true) Refresh();   // 详情里有改动，重画
    }
}
