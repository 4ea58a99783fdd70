// 替身（stubs/，不是拾遗本体）：灵动岛程序 NetSpeed Dynamic Pro 的本机活动接口 /api/activities。
// 只把收到的活动记在内存里（列出、新建、更新、删除、按 ttlMs 过期），每次变化打印一行；不画任何界面。
using System.Text.Json.Nodes;

namespace Torveto.Stubs;

/// <summary>
/// All five handlers share one dictionary under one lock. Expiry is lazy: Expire runs only inside
/// list, create and patch, so a delete can still find an entry whose time is up. Create refuses a
/// taken id with 409, and patch merges every field but id and restarts the ttl.
/// </summary>
public sealed class IslandStub
{
    private readonly Dictionary<string, (JsonObject Activity, DateTime ExpiresUtc)> _activities = new();
    private readonly object _gate = new();

    public void Map(WebApplication app)
    {
        app.MapGet("/api/activities", () =>
        {
            lock (_gate)
            {
                Expire();
                return Results.Json(_activities.Values.Select(a => a.Activity).ToList());
            }
        });

        app.MapPost("/api/activities", async (HttpContext ctx) =>
        {
            var activity = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            string? id = (string?)activity?["id"];
            if (activity is null || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace((string?)activity["title"]))
                return Results.Json(new { error = "id 和 title 必填" }, statusCode: 400);
            lock (_gate)
            {
                Expire();
                if (_activities.ContainsKey(id)) return Results.Json(new { error = "活动已存在", id }, statusCode: 409);
                _activities[id] = (activity, ExpiresAt(activity));
            }
            Console.WriteLine($"[灵动岛] 新活动 {id}：{activity["title"]} · {activity["subtitle"]}");
            return Results.Json(activity, statusCode: 201);
        });

        app.MapMethods("/api/activities/{id}", ["PATCH"], async (string id, HttpContext ctx) =>
        {
            var patch = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject();
            JsonObject merged;
            lock (_gate)
            {
                Expire();
                if (!_activities.TryGetValue(id, out var current)) return Results.Json(new { error = "没有这个活动", id }, statusCode: 404);
                merged = current.Activity;
                foreach (var (key, value) in patch)
                    if (key != "id") merged[key] = value?.DeepClone();
                _activities[id] = (merged, ExpiresAt(merged));
            }
            Console.WriteLine($"[灵动岛] 更新 {id}：{merged["title"]} · {merged["subtitle"]}");
            return Results.Json(merged);
        });

        app.MapDelete("/api/activities/{id}", (string id) =>
        {
            bool removed;
            lock (_gate) removed = _activities.Remove(id);
            if (removed) Console.WriteLine($"[灵动岛] 删除 {id}");
            return removed ? Results.NoContent() : Results.Json(new { error = "没有这个活动", id }, statusCode: 404);
        });

        app.MapDelete("/api/activities", () =>
        {
            lock (_gate) _activities.Clear();
            Console.WriteLine("[灵动岛] 清空全部活动");
            return Results.NoContent();
        });
    }

    private static DateTime ExpiresAt(JsonObject activity)
        => DateTime.UtcNow.AddMilliseconds(activity["ttlMs"] is JsonValue v && v.TryGetValue(out int ms) && ms > 0 ? ms : 6000);

    private void Expire()
    {
        foreach (var id in _activities.Where(a => a.Value.ExpiresUtc <= DateTime.UtcNow).Select(a => a.Key).ToList())
        {
            _activities.Remove(id);
            Console.WriteLine($"[灵动岛] 过期 {id}");
        }
    }
}
