namespace Torveto.Models;

/// <summary>
/// 查询类型路由结果。开启 rerank 后由模型判定；rerank 关闭时走本地启发式。
/// </summary>
public enum QueryKind
{
    Fact,
    Semantic,
    Time,
    Relation,
    Task,
    Overview
}
