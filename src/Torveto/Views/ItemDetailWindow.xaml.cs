/*
 * Shows one Item in a dialog whose read view and edit view share the window and are switched by
 * visibility. RenderRead fills the read view from the item, and OnEdit copies its fields into the
 * editors. OnSave trims and limits the edited values, writes them onto the same Item instance,
 * persists them through App.Memory.Update and renders again. A save or a delete makes DialogResult
 * true, which the opener uses as its signal to reload.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Torveto.Models;

namespace Torveto.Views;


public partial class ItemDetailWindow
{
    /// <summary>
    /// Held by reference: saved edits are written onto this instance, so the caller's object
    /// changes too.
    /// </summary>
    private readonly Item _item;
    /// <summary>
    /// Set after a successful save and turned into a true DialogResult when the window closes.
    /// </summary>
    private bool _changed;

    public ItemDetailWindow(Item item)
    {
        InitializeComponent();
        _item = item;
        RenderRead();
    }

    private void RenderRead()
    {
        // Null parts are filtered out before joining, so the separator appears only between
        // present parts. For a finished item with no origin, the line is just the timestamp.
        MetaText.Text = string.Join(" · ", new[]
        {
            _item.CreatedAtLocal.ToString("yyyy年M月d日 HH:mm"),
            string.IsNullOrEmpty(_item.Origin) ? null : "来自 " + _item.Origin,
            _item.Status == "processing" ? "正在整理…" : null,
        }.Where(x => x != null));

        TitleText.Text = _item.Title;

        // Cleared first because RenderRead runs again after every save and would otherwise
        // duplicate the chips.
        TagList.Items.Clear();
        foreach (var t in _item.Tags)
        {
            TagList.Items.Add(new Border
            {
                Style = (Style)FindResource("Tag"),
                Child = new TextBlock { Text = t, Style = (Style)FindResource("TagText") },
            });
        }

        if (!string.IsNullOrEmpty(_item.Todo))
        {
            TodoRow.Visibility = Visibility.Visible;
            TodoText.Text = "✓ " + _item.Todo;
        }
        else
        {
            TodoRow.Visibility = Visibility.Collapsed;
        }

        SummaryText.Text = _item.Summary;
        ContentText.Text = _item.Content;

        if (_item.HasFile)
        {
            // The file path is the uploads directory joined with the stored name. A missing file
            // leaves the preview as it already was.
            var full = Path.Combine(App.Memory.UploadsDir, _item.StoredName);
            if (File.Exists(full))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. Freeze makes the bitmap unchangeable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(full);
                    bmp.EndInit();
                    bmp.Freeze();
                    PreviewImage.Source = bmp;
                    PreviewImage.Visibility = Visibility.Visible;
                }
                catch (Exception)
                {
                    // Any load or decode failure hides the preview instead of showing an error.
                    PreviewImage.Visibility = Visibility.Collapsed;
                }
            }
        }
    }

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        EditTitle.Text = _item.Title;
        EditSummary.Text = _item.Summary;
        EditTags.Text = string.Join(", ", _item.Tags);
        EditTodo.Text = _item.Todo ?? string.Empty;
        EditContent.Text = _item.Content;

        ReadPanel.Visibility = Visibility.Collapsed;
        EditPanel.Visibility = Visibility.Visible;
        EditBtn.Visibility = Visibility.Collapsed;
        SaveBtn.Visibility = Visibility.Visible;
        CancelBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only switches the panels back. Text typed into the editors is discarded because nothing was
    /// written to the item. Save also calls this to leave edit mode.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e)
    {
        ReadPanel.Visibility = Visibility.Visible;
        EditPanel.Visibility = Visibility.Collapsed;
        EditBtn.Visibility = Visibility.Visible;
        SaveBtn.Visibility = Visibility.Collapsed;
        CancelBtn.Visibility = Visibility.Collapsed;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var title = EditTitle.Text.Trim();
        // An empty or whitespace-only title is rejected before any field changes, so a refused
        // save leaves the item untouched.
        if (title.Length == 0)
        {
            System.Windows.MessageBox.Show("标题不能为空。", "拾遗", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Title is cut to 120 characters and summary to 1000. Content is trimmed but has no length
        // limit.
        _item.Title = title.Length > 120 ? title[..120] : title;
        _item.Summary = EditSummary.Text.Trim() is var s && s.Length > 1000 ? s[..1000] : EditSummary.Text.Trim();
        _item.Content = EditContent.Text.Trim();
        // Tags are split on commas, trimmed and stripped of empty entries, and the first eight are
        // kept; for example "a, ,b,,c" yields a, b, c. Duplicates are kept.
        _item.Tags = EditTags.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(8).ToList();
        _item.Todo = string.IsNullOrWhiteSpace(EditTodo.Text) ? null : EditTodo.Text.Trim();

        App.Memory.Update(_item);
        _changed = true;
        // Renders before leaving edit mode so the read panel already shows the saved values when
        // it reappears.
        RenderRead();
        OnCancel(sender, e);
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(_item.Title + "\n\n" + _item.Content);
            System.Windows.MessageBox.Show("已复制到剪贴板。", "拾遗", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("复制失败：" + ex.Message, "拾遗", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show("确定删除这条记忆吗？此操作无法撤销。", "拾遗",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        App.Memory.Delete(_item);
        // A true result makes the owner reload the list after the deletion.
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // A save followed by closing the window in any other way still reports true to the opener.
        if (_changed) DialogResult = true;
        base.OnClosed(e);
    }
}
