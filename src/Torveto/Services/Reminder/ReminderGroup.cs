using Torveto.Models;

namespace Torveto.Services.Reminder;

/// <summary>分类分组。</summary>
public sealed record ReminderGroup(
    string Category,
    IReadOnlyList<ReminderItem> Items);

/// <summary>最终链表中的单个事项。</summary>
public sealed record ReminderItem(
    Item Item,
    DateTime? NextAt,
    string Mode,
    int RemindedCount,
    string LastDecision);
