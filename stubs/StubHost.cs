// 替身程序的组装（stubs/，不是拾遗本体）：把各个替身挂到一个只听回环地址的 Kestrel 上。
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace Torveto.Stubs;

public static class StubHost
{
    /// <summary>AI 接口 + 语音转写 + 账号/同步云端，同一个端口。</summary>
    public static WebApplication BuildServe(int port)
    {
        var app = Create(port);
        app.UseWebSockets();
        var cloud = new CloudStub();
        AiStub.Map(app, "/v1", "/api-ws/v1/inference", bearer => bearer.Length > 0);
        // 服务端中转：同样的接口挂在账号服务器下，Bearer 必须是有效的登录 token。
        AiStub.Map(app, "/api/ai/v1", "/api/ai/asr", bearer => cloud.UserByToken(bearer) is not null);
        cloud.Map(app);
        return app;
    }

    /// <summary>灵动岛活动接口。</summary>
    public static WebApplication BuildIsland(int port)
    {
        var app = Create(port);
        new IslandStub().Map(app);
        return app;
    }

    private static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        return builder.Build();
    }
}
