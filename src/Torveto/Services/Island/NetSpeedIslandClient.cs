/*
 * Wraps the island's local HTTP activity API with a single HttpClient whose requests time out
 * after 1.5 seconds. The probe, delete and clear methods turn any exception into false, while
 * create and update let transport errors and timeouts escape, which is why IslandService wraps
 * those calls in try blocks.
 */
using System.Net.Http.Json;

namespace Torveto.Services.Island;

/// <summary>
/// NetSpeed Dynamic Pro 提供的本机灵动岛活动 API。
/// 路由和载荷与 netspeed-dynamic-pro 的 /api/activities 保持一致。
/// </summary>
public sealed class NetSpeedIslandClient
{
    public const string DefaultBaseUrl = "http://127.0.0.1:47300";
    private readonly HttpClient _http;

    public NetSpeedIslandClient(string baseUrl = DefaultBaseUrl)
    {
        // Trimming and re-adding one slash means a base path ending in x or x/ both resolve
        // api/activities beneath x; without the slash the x segment would be replaced.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMilliseconds(1500) };
    }

    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.GetAsync("api/activities", ct);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> CreateAsync(IslandActivity activity, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync<object>("api/activities", activity.ToPayload(), ct);
        return response.IsSuccessStatusCode; // 409（同 id 已存在）算失败，调用方改走更新
    }

    public async Task<bool> UpdateAsync(IslandActivity activity, CancellationToken ct = default)
    {
        // The id is escaped so an id with reserved characters stays a single path segment.
        using var response = await _http.PatchAsJsonAsync<object>($"api/activities/{Uri.EscapeDataString(activity.Id)}", activity.ToPatchPayload(), ct);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.DeleteAsync($"api/activities/{Uri.EscapeDataString(id)}", ct);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> ClearAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.DeleteAsync("api/activities", ct);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}

/// <summary>
/// Describes one activity; the payload methods map it to lower-camel field names through anonymous
/// objects, and the patch form leaves out id because it travels in the route.
/// </summary>
public sealed record IslandActivity(
    string Id,
    string Title,
    string Subtitle = "",
    string Kind = "",
    string Color = "#2F6BFF",
    int? Progress = null,
    int TtlMs = 6000,
    int Priority = 0
)
{
    /// <summary>POST 的载荷：活动的全部字段。</summary>
    public object ToPayload() => new { id = Id, title = Title, subtitle = Subtitle, kind = Kind, color = Color, progress = Progress, ttlMs = TtlMs, priority = Priority };

    /// <summary>PATCH 的载荷：除 id 以外的字段。</summary>
    public object ToPatchPayload() => new { title = Title, subtitle = Subtitle, kind = Kind, color = Color, progress = Progress, ttlMs = TtlMs, priority = Priority };
}
