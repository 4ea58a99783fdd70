/*
 * Normalizes ASR text fragments and joins them into readable lines. Clean collapses whitespace.
 * Append cleans a fragment, skips it if it already ends the builder, and picks a separator from
 * the builder's last character and the fragment's first. Join feeds a sequence through Append.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Torveto.Services.Meeting;

/// <summary>把 ASR 文本片段拼接成可读的句流。</summary>
public static class TranscriptFormatter
{
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Zero-width spaces, CR and LF become spaces, then runs of whitespace collapse to one:
        // "a\r\n b" gives "a b".
        return Spaces.Replace(text.Replace('\u200B', ' ').Replace('\r', ' ').Replace('\n', ' '), " ").Trim();
    }

    public static void Append(StringBuilder builder, string? text)
    {
        var clean = Clean(text);
        if (clean.Length == 0)
        {
            return;
        }

        // ToString copies the whole builder on every append.
        var current = builder.ToString();
        if (current.Length == 0)
        {
            builder.Append(clean);
            return;
        }
        // Only fragments of 6 or more characters are deduplicated, so short ones may repeat.
        if (clean.Length >= 6 && current.EndsWith(clean, StringComparison.Ordinal)) // 重叠去重
        {
            return;
        }

        var last = current[^1];
        var first = clean[0];
        // "你好。" + "今天" gives "你好。\n今天"; "hello" + ", x" gives "hello, x"; "hello" + "x" gives
        // "hello x".
        if (last == '\n')
        {
            builder.Append(clean);
        }
        else if (IsSentenceEnd(last))
        {
            builder.Append('\n').Append(clean);
        }
        else if (IsPunctuation(first))
        {
            builder.Append(clean);
        }
        else
        {
            builder.Append(' ').Append(clean);
        }
    }

    public static string Join(IEnumerable<string> parts)
    {
        var builder = new StringBuilder();
        foreach (var part in parts)
        {
            Append(builder, part);
        }

        return builder.ToString();
    }

    public static bool IsSentenceEnd(char c)
    {
        return c is '。' or '！' or '？' or '!' or '?' or '.';
    }

    public static bool IsPunctuation(char c)
    {
        // Uses Unicode punctuation categories, so full-width marks also count.
        return char.IsPunctuation(c);
    }
}
