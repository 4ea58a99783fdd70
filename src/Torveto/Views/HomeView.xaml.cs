/*
 * Fills two statistic labels and a list of recent item cards from App.Memory.Repo; Refresh is the
 * single redraw path. The detail and add dialogs call Refresh again only when they close with a
 * true result, and library navigation goes through the hosting MainWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Torveto.Views;

/// <summary>
/// 主页视图：两张统计卡片（近 7 天收集数、带待办的条目数）加最近几条。
///
/// 这里只管画卡片，查库走 App.Memory.Repo。
/// </summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    public void Refresh()
    {
        var recent = App.Memory.Repo.Since(DateTime.UtcNow.AddDays(-7), 500);
        WeekCount.Text = $"{recent.Count} 条";
        TodoCount.Text = $"{App.Memory.Repo.CountWithTodo()} 项";

        var items = App.Memory.Repo.List(limit: 6).Items;
        // Clear first so repeated refreshes don't stack duplicate cards.
        RecentList.Items.Clear();
        foreach (var item in items)
            RecentList.Items.Add(ItemCard.Build(item, OpenDetail, 300));
        // The empty panel and the list are switched on the same count, so exactly one of them is
        // visible.
        EmptyPanel.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecentList.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenDetail(Models.Item item)
    {
        var win = new ItemDetailWindow(item) { Owner = Window.GetWindow(this) };
        // A cancelled or closed dialog returns false or null, so the view is left as it is.
        if (win.ShowDialog() == true) Refresh();   // 详情里有改动，重画
    }

    /// <summary>跳到资料库。</summary>
    private void OnGoLibrary(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this) as MainWindow)?.GoTo("library");

    private void OnAddFirst(object sender, RoutedEventArgs e)
    {
        var win = new AddMemoryWindow { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true) Refresh();
    }
}
