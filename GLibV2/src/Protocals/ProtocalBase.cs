namespace GLibV2.Protocals;

/// <summary>
/// 参数验证, 不通过时给出异常
/// </summary>
public delegate bool VerifyParams(out ArgumentException? ex, object[] args);

/// <summary>
/// 生成指令, 给出vp时先验证参数
/// </summary>
public delegate bool TryGenerateOrderDynamic(out byte[]? order, out Exception? ex, VerifyParams? vp, params object[] args);

/// <summary>
/// 解析已收到的全部数据, false 表示数据尚未完整
/// </summary>
public delegate bool TryAnalysisDynamic(byte[] data, out object? result, out AnalysisException? ex);

/// <summary>
/// 解析已收到的全部数据, false 表示数据尚未完整
/// </summary>
public delegate bool TryAnalysisGen<T>(byte[] data, out T? result, out AnalysisException? ex);

public enum ProtocalMode
{
    /// <summary>发送并等待应答</summary>
    Ask,
    /// <summary>应答</summary>
    Answer,
    /// <summary>只发送</summary>
    Send,
    /// <summary>按间隔重复发送</summary>
    Repeat,
    /// <summary>只接收</summary>
    Accept
}

public abstract class ProtocalBase
{
    /// <summary>
    /// Protocal&lt;T&gt; sets only Ask or Send; the mode tells whether Interval is a reply timeout
    /// or a send interval.
    /// </summary>
    public ProtocalMode Mode { get; protected set; }

    public string Name { get; protected set; }

    public TryGenerateOrderDynamic TryGenerateOrder { get; protected set; }

    /// <summary>
    /// 应答超时或发送间隔
    /// </summary>
    public TimeSpan? Interval { get; protected set; }
}
