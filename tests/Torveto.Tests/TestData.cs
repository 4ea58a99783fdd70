/*
 * TempDataDir gives each test its own folder and, unless told otherwise, points the process-wide
 * database at it. StubServer hosts the serve or island stub on a free loopback port. The assembly
 * attribute turns off parallel test runs.
 */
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
        // Pooled SQLite connections are cleared first so they no longer hold the database file. A
        // folder that still cannot be deleted is left behind instead of failing the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>在空闲回环端口上起一个替身（stubs/），测试结束时停掉。</summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly Microsoft.AspNetCore.Builder.WebApplication _app;
    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    private StubServer(Microsoft.AspNetCore.Builder.WebApplication app, int port) { _app = app; Port = port; }

    public static async Task<StubServer> StartAsync(bool island = false)
    {
        int port = FreePort();
        var app = island ? Torveto.Stubs.StubHost.BuildIsland(port) : Torveto.Stubs.StubHost.BuildServe(port);
        await app.StartAsync();
        return new StubServer(app, port);
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and then released for
        // the stub to bind.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
