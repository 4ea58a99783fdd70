/*
 * Shows the library as a filterable list of item cards. Refresh rebuilds the tag bar, queries the
 * repository with the trimmed search text and the selected tag, and replaces every card. Typing
 * only restarts a 250 ms timer, so a burst of keystrokes leads to one Refresh after the last key.
 * Opening a card shows the detail dialog, and the list reloads when the dialog reports a change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Torveto.Models;
using Torveto.Services;

namespace Torveto.Views;


public partial class LibraryView
{
    /// <summary>
    /// The selected tag filter. It falls back to the all entry whenever the rebuilt bar no longer
    /// contains it, for example after the last item carrying a free tag is deleted.
    /// </summary>
    private string _tag = "全部";
    private readonly DispatcherTimer _debounce;

    public LibraryView()
    {
        InitializeComponent();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += (_, __) =>
        {
            // The timer stops itself before refreshing, so each restart produces at most one
            // Refresh.
            _debounce.Stop();
            Refresh();
        };
    }

    private void BuildTagBar()
    {
        TagBar.Children.Clear();
        var tags = new List<string> { "全部" };
        tags.AddRange(MemoryService.TagVocabulary);
        tags.Add("待办");
        // 再加上已有的自由标签
        foreach (var t in App.Memory.Repo.AllTags())
        {
            if (!tags.Contains(t) && t.Length <= 12) tags.Add(t);
        }

        if (!tags.Contains(_tag)) _tag = "全部";

        foreach (var t in tags)
        {
            var rb = new RadioButton
            {
                Style = (Style)FindResource("TagRadio"),
                GroupName = "tag",
                Content = t,
                IsChecked = t == _tag,
            };
            rb.Click += OnTag;
            TagBar.Children.Add(rb);
        }
    }

    public void Refresh()
    {
        // The tag bar is rebuilt on every refresh so tags added or removed by edits appear at
        // once.
        BuildTagBar();
        var q = SearchBox.Text?.Trim() ?? string.Empty;

        var (items, total) = App.Memory.Repo.List(q, _tag);

        CardList.Items.Clear();
        foreach (var item in items)
        {
            CardList.Items.Add(ItemCard.Build(item, OpenDetail));
        }

        // total is the repository's full match count, while items may hold fewer. The line stays
        // blank when nothing is shown.
        CountText.Text = items.Count == 0 ? string.Empty : $"共 {total} 条，显示最近 {items.Count} 条";
        EmptyPanel.Visibility = items.Count == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private void OpenDetail(Item item)
    {
        var w = new ItemDetailWindow(item)
        {
            Owner = System.Windows.Window.GetWindow(this),
        };
        // Only a true dialog result, from a save or a delete, triggers a reload.
        if (w.ShowDialog() == true) Refresh();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnTag(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is RadioButton rb)
        {
            // A button's content is its tag text; any non-string content falls back to the all
            // entry.
            _tag = rb.Content as string ?? "全部";
            Refresh();
        }
    }
}
