/*
 * Turns a meeting transcript into structured notes by sending a fixed system prompt and a user
 * prompt to the AI chat service. When earlier notes exist, they are included so the notes can be
 * updated rather than written from scratch. Returns an empty string when AI is disabled or the
 * transcript is blank.
 */
using ChatMessage = Torveto.Services.AiService.ChatMessage;

namespace Torveto.Services.Meeting;

public class MeetingSummarizer(AiService ai) : IMeetingSummarizer
{
   public const string DefaultSystemPrompt =
      """
      你是会议纪要整理器。只输出下面这个结构，不要寒暄、不要开头说明、不要逐字复述转录。
      ## 会议主题
      一句话，20 字以内。
      ## 关键决定
      - 最多 3 条，每条 30 字以内；没有写“无”。
      ## 待办事项
      - 谁 / 做什么 / 何时；最多 5 条，没有写“无”。
      ## 讨论要点
      - 最多 5 条，每条 30 字以内。
      ## 未决问题
      - 最多 3 条，没有写“无”。

      删除“嗯、啊、然后、就是、那个”等口头禅和重复句。已有纪要时增量更新，保留仍然有效的结论和待办。
      """;

   public async Task<string> SummarizeAsync(string fullTranscript, string? previousSummary, CancellationToken cancellationToken = default)
   {
      if (!ai.Enabled) return string.Empty;

      if (string.IsNullOrWhiteSpace(fullTranscript)) return string.Empty;

      var systemPrompt = DefaultSystemPrompt;

      // Without earlier notes the transcript is sent on its own; with them, both are sent and a
      // complete updated set of notes is requested.
      var userPrompt = previousSummary is null
         ? $"以下是会议转录文本，请生成会议纪要：\n\n{fullTranscript}"
         : $"以下是之前的会议纪要：\n\n{previousSummary}\n\n以下是新增的转录文本：\n\n{fullTranscript}\n\n请基于之前的纪要和新增内容，生成更新后的完整会议纪要。";

      return await ai.ChatAsync(
         new[]
         {
            new ChatMessage("system", systemPrompt),
            new ChatMessage("user", userPrompt)
         },
         false,
         cancellationToken
      );
   }
}
