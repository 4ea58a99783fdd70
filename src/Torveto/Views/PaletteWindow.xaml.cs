/*
 * Drives a search palette. Each text change in SearchBox cancels the previous search and shows up
 * to 12 local matches at once. Those are then replaced by an answer preview and up to 5 sources
 * from App.Search once that call finishes. Every render clears Results first, so only the latest
 * stage stays visible. Clicking a result card hides the palette, opens ItemDetailWindow as a modal
 * dialog, and closes the palette when the dialog returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torveto.Models;

namespace Torveto.Views;


public partial class PaletteWindow
{
    /// <summary>
    /// Belongs to the most recent query and is replaced on each text change, so an earlier, slower
    /// search can be cancelled.
    /// </summary>
    private CancellationTokenSource? _cts;

    public PaletteWindow()
    {
        InitializeComponent();

        // Focusing alone does not clear the prompt text, so the focus handler is called directly
        // once the window has loaded.
        Loaded += (_, __) =>
        {
            SearchBox.Focus();
            OnSearchFocus(this, new RoutedEventArgs());
        };
    }

    private void OnSearchFocus(object sender, RoutedEventArgs e)
    {
        // Clears the box only when its text starts with the fixed prompt prefix, so typed queries
        // are left untouched.
        if (SearchBox.Text.StartsWith("输入", StringComparison.Ordinal)) SearchBox.Text = string.Empty;
    }

    private void OnDeactivated(object sender, EventArgs e) => Close();

    private async void OnQueryChanged(object sender, TextChangedEventArgs e)
    {
        var q = SearchBox.Text.Trim();
        // The previous source is cancelled before it is replaced, so a search still awaiting from
        // an earlier keystroke sees cancellation.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        if (q.Length == 0)
        {
            Results.Children.Clear();
            Results.Children.Add(Hint("输入关键词，开始在记忆里翻找。"));
            return;
        }

        // 先把本地匹配的早早摆出来，语义 rerank 慢的话至少有东西可看。
        var quick = App.Memory.Repo.List(q, limit: 12).Items;
        Render(quick, "匹配到的记录");

        try
        {
            // Runs the search on a worker thread with this query's token. The check after the
            // await drops the result if a later keystroke cancelled this query, so stale output
            // never overwrites newer output.
            var result = await Task.Run(() => App.Search.AskAsync(q, limit: 5, ct: ct), ct);
            ct.ThrowIfCancellationRequested();

            Results.Children.Clear();
            if (result.Sources.Count == 0)
            {
                Results.Children.Add(Hint("没找到相关的记忆。换个说法试试。"));
                return;
            }
            // 回答气泡（只给前半句，整段放右窗）
            var preview = result.Answer.Length > 220 ? result.Answer[..220] + "…" : result.Answer;
            Results.Children.Add(new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("AccentSoft"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(8, 4, 8, 14),
                Child = new TextBlock
                {
                    Text = preview, TextWrapping = TextWrapping.Wrap, LineHeight = 20, FontSize = 12.5,
                },
            });

            Render(result.Sources, $"相关记忆 · {result.Sources.Count}", result.Confident);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Results.Children.Clear();
            Results.Children.Add(Hint("检索失败：" + ex.Message));
        }
    }

    /// <summary>
    /// When confident is null or true the title is shown as given, and only false appends the guess
    /// marker.
    /// </summary>
    private void Render(List<Item> items, string title, bool? confident = null)
    {
        Results.Children.Clear();

        Results.Children.Add(new TextBlock
        {
            Text = confident == false ? title + "（推测）" : title,
            Style = (Style)FindResource("Eyebrow"),
            Margin = new Thickness(10, 0, 0, 8),
        });

        foreach (var item in items)
        {
            var card = new StackPanel();
            card.Children.Add(new TextBlock
            {
                Text = item.CreatedAtLocal.ToString("yyyy-MM-dd"),
                FontSize = 10,
                Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
            });
            card.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 3),
            });
            // Summary is used over Content when it is non-empty, and the chosen text is cut at 80
            // characters.
            var body = string.IsNullOrEmpty(item.Summary) ? item.Content : item.Summary;
            if (!string.IsNullOrEmpty(body))
            {
                card.Children.Add(new TextBlock
                {
                    Text = body.Length > 80 ? body[..80] + "…" : body,
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            var row = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("Card"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(13, 10, 13, 10),
                Margin = new Thickness(8, 0, 8, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = card,
            };
            var captured = item;
            row.MouseLeftButtonUp += (_, __) =>
            {
                // The dialog takes this palette's owner because the palette closes once the dialog
                // returns. Hiding first keeps the palette out of view while the dialog is open.
                Hide();
                new ItemDetailWindow(captured) { Owner = Owner }.ShowDialog();
                Close();
            };
            Results.Children.Add(row);
        }
    }

    /// <summary>
    /// Because the method is static, the brush is looked up through Application.Current rather than
    /// through this window.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Muted"),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        Margin = new Thickness(0, 40, 0, 0),
    };
}
