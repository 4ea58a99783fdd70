/*
 * Immutable chat message row that keeps its creation time both as a DateTime and as a string.
 */
using System;

namespace Torveto.Data;

public sealed record ChatRow(string Id, string Role, string Content, DateTime CreatedAtUtc, string CreatedAtRaw);
