namespace Torveto.Services.Meeting;

/// <summary>
/// 分段语音转写（流式失败时的兜底）：把一段 WAV 作为 input_audio 片段，
/// 用 ASR 模型走同一个 OpenAI 兼容接口的 chat/completions，返回识别文本。
/// 网络失败以 HttpRequestException 抛出，会话会重试。
/// </summary>
public sealed class ApiSpeechToTextService : ISpeechToTextService
{
    private readonly AiService _ai;
    private readonly string _model;

    public ApiSpeechToTextService(AppConfig config, string model = "")
    {
        _ai = new AiService(config);
        _model = string.IsNullOrWhiteSpace(model) ? BuildDefaults.SttModel : model;
    }

    public async Task<string> TranscribeAsync(byte[] wavAudio, string language, CancellationToken cancellationToken = default)
    {
        if (wavAudio is null || wavAudio.Length == 0)
            return string.Empty;
        var audio = new
        {
            type = "input_audio",
            input_audio = new { data = "data:audio/wav;base64," + Convert.ToBase64String(wavAudio), format = "wav" },
        };
        var messages = new List<object> { new { role = "user", content = new object[] { audio } } };
        var options = new { language = string.IsNullOrWhiteSpace(language) ? "zh" : language, enable_itn = true };
        var text = await _ai.CompleteAsync(_model, messages, jsonMode: false, maxTokens: 0, options, cancellationToken);
        return text.Trim();
    }
}
