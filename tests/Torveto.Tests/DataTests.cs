/*
 * Exercises the item and relation repositories, config loading and search intent, each test on a
 * fresh database in its own temporary folder. Repositories are scoped by ScopeUserId. Writes under
 * another user show that lists, counts and relation adds stay within one user.
 */
using Torveto.Config;
using Torveto.Data;
using Torveto.Models;
using Xunit;

namespace Torveto.Tests;

public class DataTests
{
    internal static Item NewItem(string title, string content, DateTime createdUtc, string? todo = null, params string[] tags) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Title = title,
        Content = content,
        Tags = tags.ToList(),
        Todo = todo,
        CreatedAt = createdUtc,
        UpdatedAt = createdUtc,
    };

    [Fact]
    public void Library_lists_by_query_tag_and_todo_filter_and_digest_counts_by_day()
    {
        using var dir = new TempDataDir();
        var repo = new ItemRepository { ScopeUserId = "u1" };
        var now = DateTime.UtcNow;
        repo.Insert(NewItem("周五交季度报告", "记得周五前把报告交给王经理", now.AddDays(-1), "交季度报告", "工作"));
        repo.Insert(NewItem("咖啡店", "街角那家咖啡店的拿铁很好喝", now.AddDays(-2), null, "生活", "美食"));
        repo.Insert(NewItem("旧事", "一年前的记录", now.AddDays(-400), null, "生活"));
        // This item also contains 咖啡 but belongs to another user, so the query total of 1 shows u1
        // does not see it.
        new ItemRepository { ScopeUserId = "someone-else" }.Insert(NewItem("别人的咖啡", "咖啡", now));

        var (byQuery, totalQuery) = repo.List("咖啡");
        Assert.Equal(1, totalQuery);
        Assert.Equal("咖啡店", byQuery.Single().Title);

        Assert.Equal(2, repo.List(tag: "生活").Total);
        Assert.Equal("周五交季度报告", repo.List(tag: ItemRepository.TodoFilter).Items.Single().Title);
        // No item carries a 全部 tag, yet all three of u1's items count, so 全部 is expected to mean
        // no tag filter.
        Assert.Equal(3, repo.List(tag: "全部").Total);

        var coffee = byQuery.Single();
        repo.UpdateField(coffee.Id, "tags", new List<string> { "生活", "咖啡" });
        Assert.Equal(["生活", "咖啡"], repo.Get(coffee.Id)!.Tags);

        // Three items with offset 2 and limit 2 leave one item. It is expected to be 旧事, the
        // oldest, so lists run newest first.
        var page = repo.List(limit: 2, offset: 2);
        Assert.Equal(3, page.Total);
        Assert.Equal("旧事", page.Items.Single().Title);

        // 生活 sits on two items, more than any other tag, and is expected to come first.
        Assert.Equal("生活", repo.AllTags().First());
        // The 400-day-old item falls outside the seven-day window, which leaves two items on
        // different days, so DailyCounts has two entries of 1.
        Assert.Equal(2, repo.Since(now.AddDays(-7)).Count);
        var days = repo.DailyCounts(now.AddDays(-7));
        Assert.Equal(2, days.Count);
        Assert.All(days, d => Assert.Equal(1, d.Count));
    }

    [Fact]
    public void Relations_add_list_meta_and_delete()
    {
        using var dir = new TempDataDir();
        var repo = new ItemRepository { ScopeUserId = "u1" };
        var a = NewItem("需求评审", "评审新功能", DateTime.UtcNow);
        var b = NewItem("评审纪要", "评审结论", DateTime.UtcNow);
        repo.Insert(a);
        repo.Insert(b);
        var relations = new RelationRepository { ScopeUserId = "u1" };

        // Add gives null for an unknown relation type, for an item linked to itself, and for a
        // user who does not own the items.
        Assert.Null(relations.Add(a.Id, b.Id, "not-a-type"));
        Assert.Null(relations.Add(a.Id, a.Id, RelationTypes.RelatedTo));
        Assert.Null(new RelationRepository { ScopeUserId = "u2" }.Add(a.Id, b.Id, RelationTypes.RelatedTo));

        var rel = relations.Add(b.Id, a.Id, RelationTypes.DerivedFrom, projectId: "新版本");
        Assert.NotNull(rel);
        // Adding the same pair, type and project again returns the existing relation id instead of
        // creating a second one.
        Assert.Equal(rel!.RelationId, relations.Add(b.Id, a.Id, RelationTypes.DerivedFrom, projectId: "新版本")!.RelationId);
        Assert.Single(relations.ListFor(a.Id));
        var (projects, events) = relations.ListMeta();
        Assert.Equal(new RelationRepository.MetaItem("新版本", 1), projects.Single());
        Assert.Empty(events);
        // Both ends of the one relation belong to the project, which gives a total of 2.
        Assert.Equal(2, repo.ListByRelation("新版本", null, 10, 0).Total);

        Assert.True(relations.Delete(rel.RelationId));
        Assert.Empty(relations.ListFor(a.Id));
        Assert.Empty(relations.ListMeta().Projects);
        // 移除了的关联不再把记录归进项目
        Assert.Equal(0, repo.ListByRelation("新版本", null, 10, 0).Total);
        Assert.Empty(repo.SearchStructured(new SearchFilters(ProjectId: "新版本")));
    }

    [Fact]
    public void Config_missing_file_gives_defaults_and_save_load_round_trips()
    {
        using var dir = new TempDataDir(initDb: false);
        var fresh = AppConfig.Load(dir.Path);
        Assert.Equal(Torveto.Services.BuildDefaults.Model, fresh.Model);
        Assert.Equal("*.txt", fresh.MeetingPattern);
        Assert.False(fresh.AiEnabled); // 公共基线里 ApiKey 为空

        fresh.ApiKey = "sk-test";
        fresh.AuthServerUrl = "http://127.0.0.1:5180/";
        fresh.SyncIntervalMinutes = 17;
        fresh.IslandPath = @"C:\岛\island.exe";
        fresh.AiUseProxy = true;
        fresh.Save(dir.Path);

        var loaded = AppConfig.Load(dir.Path);
        Assert.Equal("sk-test", loaded.ApiKey);
        Assert.Equal(17, loaded.SyncIntervalMinutes);
        Assert.Equal(@"C:\岛\island.exe", loaded.IslandPath);
        Assert.True(loaded.AiUseProxy);
        // The auth server URL loses its trailing slash and gets /api/ai/v1 appended, which matches
        // the proxy routes that the stub mounts.
        Assert.Equal("http://127.0.0.1:5180/api/ai/v1", loaded.NormalizedAiProxyBaseUrl);

        // A missing file and a broken JSON file both load as defaults instead of throwing.
        File.WriteAllText(System.IO.Path.Combine(dir.Path, AppConfig.FileName), "{ 不是 JSON");
        Assert.Equal(Torveto.Services.BuildDefaults.Model, AppConfig.Load(dir.Path).Model);
    }

    [Fact]
    public void Search_intent_derives_filters_from_the_question()
    {
        Assert.Equal(QueryKind.Task, SearchIntent.Detect("我还有哪些待办没完成"));
        Assert.True(SearchIntent.AutoFilters(QueryKind.Task, "待办").TodoOnly);

        var kind = SearchIntent.Detect("昨天开会说了什么");
        Assert.Equal(QueryKind.Time, kind);
        var f = SearchIntent.AutoFilters(kind, "昨天开会说了什么");
        // 昨天 gives a one-day window that starts at yesterday's local midnight. From is stored in
        // UTC, hence ToLocalTime before comparing.
        Assert.Equal(TimeSpan.FromDays(1), f.To - f.From);
        Assert.Equal(DateTime.Now.Date.AddDays(-1), f.From!.Value.ToLocalTime());

        var recent = SearchIntent.AutoFilters(QueryKind.Time, "最近 2 周的记录");
        // 最近 2 周 reads as 14 days back from today's local midnight.
        Assert.Equal(DateTime.Now.Date.AddDays(-14), recent.From!.Value.ToLocalTime());

        // A question about a person's phone number yields no filters at all.
        Assert.True(SearchIntent.AutoFilters(SearchIntent.Detect("王经理的电话"), "王经理的电话").IsEmpty);
    }
}
