using Torveto.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torveto.Tests;

/// <summary>每个测试一个临时数据目录；Db 是全局的，所以测试串行跑。</summary>
public sealed class TempDataDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torveto-test-" + Guid.NewGuid().ToString("N"));

    public TempDataDir(bool initDb = true)
    {
        Directory.CreateDirectory(Path);
        if (initDb) Db.Initialize(Path);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
