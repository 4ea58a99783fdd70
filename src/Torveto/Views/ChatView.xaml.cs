/*
 * Builds a question-and-answer chat in code, with every bubble, placeholder and source card
 * appended to Messages in display order. Sending, a suggestion button or Enter all lead to
 * AskAsync, which trims the question and shows it as a user bubble with a pending placeholder. It
 * then runs App.Search.AskAsync off the UI thread and swaps the placeholder for either an answer
 * or an error bubble. The _busy flag is shared by these entry points, so only one question is in
 * flight at a time. Answers with sources get a collapsible list of clickable source cards that
 * open a detail dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Torveto.Models;

namespace Torveto.Views;

/// <summary>
/// 问一问视图：问题和回答以气泡形式堆在消息流里，
/// 气泡/来源卡片/展开开关都在代码里搭，画笔取自主题资源。
/// </summary>
public partial class ChatView : UserControl
{
    /// <summary>
    /// Set at the start of AskAsync and cleared in its finally block; while it is true, further
    /// sends are dropped rather than queued.
    /// </summary>
    private bool _busy;

    public ChatView()
    {
        InitializeComponent();
    }

    // ---- 交互 ------------------------------------------------------------

    private void OnSend(object sender, RoutedEventArgs e) => _ = AskAsync(QuestionBox.Text);

    private void OnSuggest(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Content is a plain string can pose a suggestion; other content is
        // ignored.
        if (sender is Button b && b.Content is string s) _ = AskAsync(s);
    }

    private void OnQuestionKeyDown(object sender, KeyEventArgs e)
    {
        // Enter 提问；按住 Shift 时不提问
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // Marking the key handled keeps Enter from being processed further by the text box
            // once it has been used to send.
            e.Handled = true;
            // Fire-and-forget is acceptable because AskAsync catches its own exceptions and
            // reports them as bubbles.
            _ = AskAsync(QuestionBox.Text);
        }
    }

    // ---- 提问管线 --------------------------------------------------------

    private async Task AskAsync(string question)
    {
        // A null question becomes empty, and a whitespace-only question trims to length 0 and is
        // ignored.
        question = (question ?? string.Empty).Trim();
        if (_busy || question.Length == 0) return;
        _busy = true;

        if (QuestionBox.Text.StartsWith("例如：", StringComparison.Ordinal))
            QuestionBox.Text = string.Empty;

        AddBubble(question, isUser: true);
        QuestionBox.Text = string.Empty;

        // The placeholder is kept so that each exit path below can remove exactly this element.
        var pending = AddPending();
        ScrollToEnd();

        // 检索和生成耗时较长，先转后台线程，
        // UI 线程只管收结果画气泡，免得问一问的时候窗口卡死
        try
        {
            // Awaiting here resumes on the UI thread, which lets the element changes that follow
            // touch Messages directly.
            var result = await Task.Run(() => App.Search.AskAsync(question, 5));
            RemoveElement(pending);
            AddAnswer(result.Answer, result.Sources, result.Confident);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own retry message; any other exception shows its Message text
            // instead.
            RemoveElement(pending);
            AddBubble("这次检索被中断了，请再问一次。", isUser: false);
        }
        catch (Exception ex)
        {
            RemoveElement(pending);
            AddBubble("出错了：" + ex.Message, isUser: false);
        }
        finally
        {
            // Runs after success or failure, so a failed search never leaves asking locked.
            _busy = false;
            ScrollToEnd();
        }
    }

    private void ScrollToEnd() => Scroller.ScrollToEnd();

    // ---- 消息气泡 --------------------------------------------------------
    // 用户问题是 ink 背景、靠右；回答是卡片底、靠左。
    // 回答带来源时，把来源行和命中条目内嵌在气泡里，点来源行展开。

    private void AddBubble(string text, bool isUser)
    {
        // User and answer bubbles invert colours: the user bubble has an Ink background with Card
        // text. An 80-unit margin on the opposite side plus the alignment pushes user bubbles
        // right and answers left.
        var border = new Border
        {
            Background = isUser
                ? (Brush)FindResource("Ink")
                : (Brush)FindResource("Card"),
            BorderBrush = isUser ? Brushes.Transparent : (Brush)FindResource("Line"),
            BorderThickness = isUser ? new Thickness(0) : new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(15, 11, 15, 11),
            Margin = isUser ? new Thickness(80, 4, 0, 4) : new Thickness(0, 4, 80, 4),
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 560,
        };
        border.Child = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 21,
            FontSize = 13,
            Foreground = isUser ? (Brush)FindResource("Card") : (Brush)FindResource("Ink"),
        };
        Messages.Children.Add(border);
    }

    private Border AddPending()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < 3; i++)
        {
            // Three dots fade in by index, with opacity 0.35, 0.60 and 0.85.
            panel.Children.Add(new Border
            {
                Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                Background = (Brush)FindResource("Accent"),
                Margin = new Thickness(0, 0, 5, 0),
                Opacity = 0.35 + i * 0.25,
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = "正在翻找你的记忆…",
            FontSize = 12, Foreground = (Brush)FindResource("Muted"),
            Margin = new Thickness(6, -2, 0, 0),
        });

        var border = new Border
        {
            Background = (Brush)FindResource("Card"),
            BorderBrush = (Brush)FindResource("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(15, 11, 15, 11),
            Margin = new Thickness(0, 4, 80, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = panel,
        };
        Messages.Children.Add(border);
        // Returned so the caller can remove it once the answer or error arrives.
        return border;
    }

    private void RemoveElement(UIElement el) => Messages.Children.Remove(el);

    /// <summary>
    /// The answer bubble holds the text and, only when sources is non-empty, a toggle followed by a
    /// collapsed host of source cards. The sources argument must not be null, because its Count is
    /// read unconditionally.
    /// </summary>
    private void AddAnswer(string answer, List<Item> sources, bool confident)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = answer,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            FontSize = 13.5,
        });

        if (sources.Count > 0)
        {
            // A RadioButton serves as the expand switch. Each answer gets its own group name from
            // the first 6 hex characters of a new GUID, so opening one answer's sources does not
            // uncheck another's.
            var toggle = new RadioButton
            {
                GroupName = "src" + Guid.NewGuid().ToString("N")[..6],
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 12, 0, 0),
            };
            var toggleStack = new StackPanel { Orientation = Orientation.Horizontal };
            toggleStack.Children.Add(new TextBlock
            {
                Text = "▸ ", FontSize = 11,
                Foreground = (Brush)FindResource("Accent"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            toggleStack.Children.Add(new TextBlock
            {
                Text = $"参考了 {sources.Count} 条记忆", FontSize = 11,
                Foreground = (Brush)FindResource("Accent"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // When the search is not confident, a warning-coloured marker is appended after the
            // count.
            if (!confident)
                toggleStack.Children.Add(new TextBlock
                {
                    Text = "  · 推测", FontSize = 11,
                    Foreground = (Brush)FindResource("Warn"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            toggle.Content = toggleStack;
            // The automation name repeats the visible count text, and every answer's toggle shares
            // the same automation id.
            System.Windows.Automation.AutomationProperties.SetName(toggle, $"参考了 {sources.Count} 条记忆");
            System.Windows.Automation.AutomationProperties.SetAutomationId(toggle, "src-toggle");

            var sourcesHost = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(10, 8, 0, 0),
            };
            foreach (var item in sources) sourcesHost.Children.Add(BuildSourceCard(item));

            // Child 0 of toggleStack is the arrow TextBlock added first, so expanding swaps it to
            // the down arrow.
            toggle.Checked += (_, _) =>
            {
                sourcesHost.Visibility = Visibility.Visible;
                ((toggleStack.Children[0] as TextBlock)!).Text = "▾ ";
            };
            // 单选按钮点不掉勾：已展开时再点一下就收起
            toggle.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // The first click passes through and checks normally. A click on an already
                // checked toggle unchecks it here and is marked handled, so the button cannot
                // re-check itself. That triggers Unchecked and collapses the list.
                if (toggle.IsChecked != true) return;
                toggle.IsChecked = false;
                e.Handled = true;
            };
            toggle.Unchecked += (_, _) =>
            {
                sourcesHost.Visibility = Visibility.Collapsed;
                ((toggleStack.Children[0] as TextBlock)!).Text = "▸ ";
            };

            stack.Children.Add(toggle);
            stack.Children.Add(sourcesHost);
        }

        // Answer bubbles allow 620 width against 560 for plain bubbles, leaving room for the
        // source cards.
        var border = new Border
        {
            Background = (Brush)FindResource("Card"),
            BorderBrush = (Brush)FindResource("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 4, 80, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 620,
            Child = stack,
        };
        Messages.Children.Add(border);
    }

    /// <summary>
    /// Each card shows the local creation date, the title, and a preview taken from Summary,
    /// falling back to Content.
    /// </summary>
    private FrameworkElement BuildSourceCard(Item item)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = item.CreatedAtLocal.ToString("yyyy-MM-dd"), FontSize = 10,
            Foreground = (Brush)FindResource("Muted"),
        });
        stack.Children.Add(new TextBlock
        {
            Text = item.Title, FontSize = 12, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 3),
        });
        var preview = string.IsNullOrEmpty(item.Summary) ? item.Content : item.Summary;
        // When both Summary and Content are empty, the card shows only the date and title.
        if (!string.IsNullOrEmpty(preview))
        {
            // Long previews are cut to 120 characters plus an ellipsis, so a 150-character summary
            // shows its first 120 characters and "…".
            stack.Children.Add(new TextBlock
            {
                Text = preview.Length > 120 ? preview[..120] + "…" : preview,
                FontSize = 11, Foreground = (Brush)FindResource("Muted"),
                TextWrapping = TextWrapping.Wrap, LineHeight = 17,
            });
        }
        var border = new Border
        {
            // 浅底色块 #F2EFE6
            Background = new SolidColorBrush(Color.FromRgb(0xF2, 0xEF, 0xE6)),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = stack,
        };
        // Opens the item modally, owned by the containing window. The dialog result is not used
        // here, so the chat is not rebuilt after edits.
        border.MouseLeftButtonUp += (_, _) =>
        {
            var win = new ItemDetailWindow(item) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
        };
        return border;
    }
}
