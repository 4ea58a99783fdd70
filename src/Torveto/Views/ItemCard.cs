using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torveto.Models;

namespace Torveto.Views;


public static class ItemCard
{
    public static FrameworkElement Build(Item item, Action<Item>? onClick = null, double width = 300)
    {
        var panel = new StackPanel();

        var topRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Only the exact, case-sensitive status "processing" replaces the date with a status text.
        // Any other status shows the local creation date.
        topRow.Children.Add(new TextBlock
        {
            Text = item.Status == "processing"
                ? "正在整理…"
                : item.CreatedAtLocal.ToString("M月d日"),
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Muted"),
        });
        if (item.Status == "processing")
        {
            topRow.Children.Add(new TextBlock { Text = "  ⌛", FontSize = 11,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Accent") });
        }
        panel.Children.Add(topRow);

        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(item.Title) ? "未命名" : item.Title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 7, 0, 5),
        });

        // Summary is preferred, and content is used only when the summary is null or empty. When
        // both are empty, no preview block is added.
        var preview = string.IsNullOrEmpty(item.Summary) ? item.Content : item.Summary;
        if (!string.IsNullOrEmpty(preview))
        {
            // The preview is cut to 90 characters plus an ellipsis, so a 120-character summary
            // shows its first 90. MaxHeight 58 with LineHeight 19 then clips the wrapped text to
            // about three lines.
            panel.Children.Add(new TextBlock
            {
                Text = preview.Length > 90 ? preview[..90] + "…" : preview,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Muted"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                MaxHeight = 58,
            });
        }

        if (!string.IsNullOrEmpty(item.Todo))
        {
            var todo = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 9, 0, 0) };
            todo.Children.Add(new TextBlock { Text = "✓ ", FontSize = 11,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Ok") });
            todo.Children.Add(new TextBlock
            {
                Text = item.Todo,
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Ok"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = width - 60,
            });
            panel.Children.Add(todo);
        }

        // Tags must be non-null because Count is read directly. Only the first three become chips,
        // and the rest are dropped without any marker.
        if (item.Tags.Count > 0)
        {
            var tagRow = new WrapPanel { Margin = new Thickness(0, 11, 0, 0) };
            foreach (var t in item.Tags.Take(3))
            {
                var chip = new Border
                {
                    Style = (Style)Application.Current.FindResource("Tag"),
                    Child = new TextBlock { Text = t, Style = (Style)Application.Current.FindResource("TagText") },
                };
                tagRow.Children.Add(chip);
            }
            panel.Children.Add(tagRow);
        }

        if (!string.IsNullOrEmpty(item.Origin))
        {
            panel.Children.Add(new TextBlock
            {
                Text = item.Origin,
                FontSize = 10,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Muted"),
                Margin = new Thickness(0, 8, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        var outer = new Border
        {
            Style = (Style)Application.Current.FindResource("CardBox"),
            Width = width,
            Margin = new Thickness(0, 0, 12, 12),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = panel,
        };

        if (onClick != null)
        {
            // The lambda captures this item, so the callback receives the same instance the card
            // was built from.
            outer.MouseLeftButtonUp += (_, __) => onClick(item);
        }
        return outer;
    }
}
