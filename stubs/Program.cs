// 替身程序入口（stubs/，不是拾遗本体）：替代拿不到的外部服务，只听 127.0.0.1。
//   serve [--port 5180]  AI 接口（/v1）、语音转写 WebSocket（/api-ws/v1/inference）和账号/同步云端（/api/*）
//   island [--port 47300] 灵动岛程序 NetSpeed Dynamic Pro 的活动接口；不带参数启动时也是它
//                         （拾遗按 IslandPath 拉起灵动岛时不带参数）
using Torveto.Stubs;

string mode = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "island";
int portIndex = Array.IndexOf(args, "--port");
int port = portIndex >= 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : mode == "island" ? 47300 : 5180;

var app = mode switch
{
    "serve" => StubHost.BuildServe(port),
    "island" => StubHost.BuildIsland(port),
    _ => throw new ArgumentException("用法：Torveto.Stubs [serve|island] [--port N]"),
};
Console.WriteLine($"替身 {mode} 在 http://127.0.0.1:{port}/ 上运行，Ctrl+C 结束");
await app.RunAsync();
