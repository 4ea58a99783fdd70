/*
 * Two message sources turn files in a local folder into lists of CollectedMessage. The meeting
 * source reads matching text files whose last write time is later than the previous collection
 * time and leaves the files in place. The SMS source parses JSON files in a drop folder, then
 * deletes each accepted file or moves it to a Processed subfolder, so handled files are not read
 * again. Both return an empty list when the folder is missing or cannot be listed, and skip a file
 * that fails without stopping the run. The work runs synchronously and is returned as a completed
 * task, with cancellation checked before each file.
 */
using System.Text.Json;
using Torveto.Models;

namespace Torveto.Services.Collector;

/// <summary>
/// 本地文件夹会议纪要数据源，监视用户指定的文件夹，把 .txt 文件转为 CollectedMessage。
/// </summary>
public class LocalFileMeetingSource : IMessageSource
{
    public string WatchFolder { get; }
    public string FilePattern { get; }
    public bool Recursive { get; }

    public string Name => "Meeting:" + WatchFolder;
    public MessageType Type => MessageType.MeetingRecord;

    public LocalFileMeetingSource(string watchFolder, string filePattern = "*.txt", bool recursive = true)
    {
        WatchFolder = watchFolder;
        // A null or blank pattern falls back to matching every .txt file.
        FilePattern = string.IsNullOrWhiteSpace(filePattern) ? "*.txt" : filePattern;
        Recursive = recursive;
    }

    public Task<bool> TestConnectionAsync(CancellationToken ct = default)
        => Task.FromResult(Directory.Exists(WatchFolder));

    public Task<IEnumerable<CollectedMessage>> CollectAsync(DateTimeOffset? lastCollectionTime, CancellationToken ct = default)
    {
        var list = new List<CollectedMessage>();
        if (!Directory.Exists(WatchFolder)) return Task.FromResult<IEnumerable<CollectedMessage>>(list);

        var searchOption = Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        string[] files;
        try
        {
            // If listing fails, for example when access is denied, the catch returns an empty list
            // instead of throwing.
            files = Directory.GetFiles(WatchFolder, FilePattern, searchOption);
        }
        catch
        {
            return Task.FromResult<IEnumerable<CollectedMessage>>(list);
        }

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var fi = new FileInfo(file);
            // LastWriteTimeUtc is a UTC DateTime, so this offset is zero and comparing it with
            // lastCollectionTime compares instants.
            var modified = new DateTimeOffset(fi.LastWriteTimeUtc);
            // A file is skipped unless it is strictly newer. A file written at exactly the last
            // collection time is skipped, and with no previous time every file is taken.
            if (lastCollectionTime is not null && modified <= lastCollectionTime.Value) continue;

            try
            {
                var content = File.ReadAllText(file);
                list.Add(new CollectedMessage
                {
                    Type = MessageType.MeetingRecord,
                    Source = Name,
                    SourceId = fi.FullName,
                    Subject = Path.GetFileNameWithoutExtension(fi.Name),
                    Body = content,
                    OccurredAt = modified,
                    Metadata = new Dictionary<string, string>
                    {
                        ["FilePath"] = fi.FullName,
                        ["FileName"] = fi.Name,
                        ["FileSizeKB"] = (fi.Length / 1024.0).ToString("F2"),
                    }
                });
            }
            catch { /* 单个文件读失败忽略 */ }
        }

        return Task.FromResult<IEnumerable<CollectedMessage>>(list);
    }
}

/// <summary>
/// 本地队列短信数据源，监视一个目录，把外部写入的 JSON 文件转为 SMS 消息。
/// </summary>
public class LocalFileQueueSmsSource : IMessageSource
{
    public string DropFolder { get; }
    public bool DeleteAfterProcess { get; }

    public string Name => "SMS:" + DropFolder;
    public MessageType Type => MessageType.SMS;

    public LocalFileQueueSmsSource(string dropFolder, bool deleteAfterProcess = false)
    {
        DropFolder = dropFolder;
        DeleteAfterProcess = deleteAfterProcess;
    }

    public Task<bool> TestConnectionAsync(CancellationToken ct = default)
        => Task.FromResult(Directory.Exists(DropFolder));

    public Task<IEnumerable<CollectedMessage>> CollectAsync(DateTimeOffset? lastCollectionTime, CancellationToken ct = default)
    {
        var list = new List<CollectedMessage>();
        if (!Directory.Exists(DropFolder)) return Task.FromResult<IEnumerable<CollectedMessage>>(list);

        string[] files;
        // Only the top level is searched, so files already moved into the Processed subfolder are
        // not picked up again.
        try { files = Directory.GetFiles(DropFolder, "*.json"); }
        catch { return Task.FromResult<IEnumerable<CollectedMessage>>(list); }

        var processedDir = Path.Combine(DropFolder, "Processed");
        // The Processed folder is only needed when files are moved rather than deleted.
        if (!DeleteAfterProcess) Directory.CreateDirectory(processedDir);

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var text = File.ReadAllText(file);
                // Case-insensitive matching lets keys such as "from" or "body" bind to the payload
                // properties.
                var obj = JsonSerializer.Deserialize<SmsPayload>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A rejected payload is not moved or deleted, so it is read again on every call.
                if (obj is null || string.IsNullOrEmpty(obj.From) || string.IsNullOrEmpty(obj.Body)) continue;

                // Values above 100 billion are read as milliseconds: 1700000000000 becomes a
                // millisecond instant, and 1700000000 is read as seconds.
                var when = obj.TimestampUtc > 100_000_000_000 // 毫秒时间戳
                    ? DateTimeOffset.FromUnixTimeMilliseconds(obj.TimestampUtc)
                    : DateTimeOffset.FromUnixTimeSeconds(obj.TimestampUtc);

                var m = new CollectedMessage
                {
                    Type = MessageType.SMS,
                    Source = Name,
                    SourceId = Path.GetFileNameWithoutExtension(file),
                    From = obj.From,
                    Subject = "短信来自 " + obj.From,
                    Body = obj.Body,
                    OccurredAt = when,
                    Metadata = new Dictionary<string, string> { ["OriginalFile"] = file },
                };
                if (!string.IsNullOrEmpty(obj.Operator)) m.Metadata["Operator"] = obj.Operator;
                list.Add(m);

                if (DeleteAfterProcess) File.Delete(file);
                else File.Move(file, Path.Combine(processedDir, Path.GetFileName(file)), overwrite: true);
            }
            catch { /* 单个文件读失败忽略 */ }
        }

        return Task.FromResult<IEnumerable<CollectedMessage>>(list);
    }

    private class SmsPayload
    {
        public string From { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        /// <summary>
        /// If the JSON has no timestamp, this stays 0 and falls into the seconds branch, which
        /// gives the Unix epoch.
        /// </summary>
        public long TimestampUtc { get; set; }
        public string? Operator { get; set; }
    }
}
