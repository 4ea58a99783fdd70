/*
 * Drives the island client against the island stub on a free port, then against a port with
 * nothing listening. It also checks how the transcript formatter cleans and joins text, on plain
 * strings.
 */
using System.Text;
using Torveto.Services.Island;
using Torveto.Services.Meeting;
using Xunit;

namespace Torveto.Tests;

public class IslandAndMeetingTests
{
    [Fact]
    public async Task Island_client_creates_updates_and_deletes_activities()
    {
        await using var island = await StubServer.StartAsync(island: true);
        var client = new NetSpeedIslandClient(island.BaseUrl);
        using var http = new HttpClient();
        Assert.True(await client.IsAvailableAsync());

        // The 30_000 shows up as ttlMs in the listing. It outlasts the stub's 6000 ms default, so
        // the activity does not expire mid-test.
        var sync = new IslandActivity("torveto-sync", "拾遗正在同步", "上传 3", "同步", "#12B76A", null, 30_000, 20);
        Assert.True(await client.CreateAsync(sync));
        Assert.False(await client.CreateAsync(sync)); // 同 id 再建：409 不算成功，IslandService 接着走更新
        Assert.True(await client.UpdateAsync(sync with { Subtitle = "下载 5" }));
        var listed = await http.GetStringAsync(island.BaseUrl + "/api/activities");
        Assert.Contains("下载 5", listed);
        Assert.Contains("\"ttlMs\":30000", listed);

        Assert.True(await client.DeleteAsync("torveto-sync"));
        // Once the activity is deleted, a second delete and an update both get 404 from the stub
        // and report false, and the listing is an empty JSON array.
        Assert.False(await client.DeleteAsync("torveto-sync"));
        Assert.False(await client.UpdateAsync(sync));
        Assert.Equal("[]", await http.GetStringAsync(island.BaseUrl + "/api/activities"));
    }

    [Fact]
    public async Task Island_client_reports_not_running_when_nothing_listens()
    {
        var client = new NetSpeedIslandClient($"http://127.0.0.1:{StubServer.FreePort()}");
        Assert.False(await client.IsAvailableAsync());
        // With no listener, IsAvailableAsync and DeleteAsync report false, while CreateAsync lets
        // the HttpRequestException through.
        Assert.False(await client.DeleteAsync("x"));
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.CreateAsync(new IslandActivity("x", "t")));
    }

    [Fact]
    public void Transcript_formatter_cleans_and_joins_sentences()
    {
        // The line break becomes one space, the zero-width space is dropped and the outer
        // whitespace is trimmed.
        Assert.Equal("第一 句", TranscriptFormatter.Clean("  第一\r\n\u200B句 "));
        var sb = new StringBuilder("大家好。");
        // After a piece ending in 。 the next piece starts a new line. A piece starting with ， is
        // joined directly, and any other piece is joined with a space.
        TranscriptFormatter.Append(sb, "开始开会");
        Assert.Equal("大家好。\n开始开会", sb.ToString());
        TranscriptFormatter.Append(sb, "，先看进度");
        TranscriptFormatter.Append(sb, "然后分工");
        Assert.Equal("大家好。\n开始开会，先看进度 然后分工", sb.ToString());
        TranscriptFormatter.Append(sb, "先看进度 然后分工"); // 轮转重叠的整段不重复
        Assert.Equal("大家好。\n开始开会，先看进度 然后分工", sb.ToString());
        // Join skips the blank piece and applies the same line rule.
        Assert.Equal("好的。\n下一项", TranscriptFormatter.Join(["好的。", " ", "下一项"]));
    }
}
