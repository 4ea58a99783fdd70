/*
 * Checks the meeting-file and SMS-queue collectors against a temporary folder with no database,
 * then checks the rule-based analyzer and the tag merging on in-memory messages.
 */
using Torveto.Models;
using Torveto.Services.Collector;
using Xunit;

namespace Torveto.Tests;

public class CollectorTests
{
    [Fact]
    public async Task Meeting_source_picks_up_new_txt_files_only_once()
    {
        using var dir = new TempDataDir(initDb: false);
        var old = System.IO.Path.Combine(dir.Path, "周会.txt");
        File.WriteAllText(old, "周会：确定上线时间");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddMinutes(-10));
        File.WriteAllText(System.IO.Path.Combine(dir.Path, "notes.md"), "不是 txt");
        // The *.txt pattern leaves notes.md out, so the first run (null lastRun) yields one
        // meeting, whose subject is the file name without its extension.
        var source = new LocalFileMeetingSource(dir.Path, "*.txt", recursive: false);

        var first = (await source.CollectAsync(null)).ToList();
        var meeting = Assert.Single(first);
        Assert.Equal("周会", meeting.Subject);
        Assert.Equal(MessageType.MeetingRecord, meeting.Type);

        // lastRun lies between the back-dated file (10 minutes ago) and any file written later. So
        // the second call finds nothing, and after 复盘.txt is written the third call finds only
        // that file.
        var lastRun = DateTimeOffset.UtcNow.AddMinutes(-1);
        Assert.Empty(await source.CollectAsync(lastRun));
        File.WriteAllText(System.IO.Path.Combine(dir.Path, "复盘.txt"), "复盘会");
        Assert.Equal("复盘", Assert.Single(await source.CollectAsync(lastRun)).Subject);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Sms_queue_reads_json_then_moves_or_deletes_it(bool deleteAfter)
    {
        using var dir = new TempDataDir(initDb: false);
        var file = System.IO.Path.Combine(dir.Path, "sms1.json");
        File.WriteAllText(file, """{"from":"95588","body":"您的验证码是 123456","timestampUtc":1765400000}""");
        // bad.json has an empty sender and is expected to be skipped, so sms1.json is the only
        // message. Its timestamp is read as Unix seconds.
        File.WriteAllText(System.IO.Path.Combine(dir.Path, "bad.json"), """{"from":"","body":"空发件人"}""");
        var source = new LocalFileQueueSmsSource(dir.Path, deleteAfter);

        var sms = Assert.Single(await source.CollectAsync(null));
        Assert.Equal("95588", sms.From);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1765400000), sms.OccurredAt);
        Assert.False(File.Exists(file));
        // With deleteAfter false the file moves into a Processed subfolder, and with true it is
        // removed. Either way the second run finds nothing.
        Assert.Equal(!deleteAfter, File.Exists(System.IO.Path.Combine(dir.Path, "Processed", "sms1.json")));
        Assert.Empty(await source.CollectAsync(null));
    }

    [Fact]
    public void Analyzer_tells_a_verification_sms_from_a_bill()
    {
        var analyzer = new RuleBasedAnalyzer();
        var code = analyzer.Analyze(new CollectedMessage { Type = MessageType.SMS, Body = "【银行】您的动态码 842913，5 分钟内有效" });
        Assert.Equal(MessageCategory.Verification, code.Category);

        var bill = analyzer.Analyze(new CollectedMessage { Type = MessageType.SMS, From = "95588", Body = "您本月信用卡账单 ¥1,280.50，请于 12月20日 前还款" });
        Assert.Equal(MessageCategory.Finance, bill.Category);
        Assert.Contains("¥1,280.50", bill.Entities["money"]);
        Assert.Contains("95588", bill.Tags);

        // 整理时 AI 标签走词表，采集时打的来源/分类标签要留下
        var sms = new CollectedMessage { Type = MessageType.SMS, From = "95588", Category = bill.Category, Tags = bill.Tags };
        // The expected list keeps 工作 from the AI tags first, followed by the sender, type and
        // category tags from the message. 账单明细 is not kept as given.
        var tags = Torveto.Services.MemoryService.NormalizeTags(["工作", "账单明细"], Torveto.Services.MemoryService.MessageToTags(sms));
        Assert.Equal(["工作", "95588", "SMS", "短信", "账单"], tags);
    }
}
