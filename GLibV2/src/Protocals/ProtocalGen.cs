/*
 * Protocal<T> fills the members that ProtocalBase exposes. One constructor makes an Ask protocol,
 * whose Interval is the answer timeout and whose TryAnalysisGen parses replies into T. The other
 * makes a Send protocol with a wait interval.
 */
namespace GLibV2.Protocals;

/// <summary>
/// 带类型的协议
/// </summary>
public class Protocal<T> : ProtocalBase
{
    public TryAnalysisGen<T> TryAnalysisGen { get; protected set; }

    public Protocal(string name, TryGenerateOrderDynamic tryGenerateOrder, TryAnalysisGen<T> tryAnalysis, TimeSpan timeout)
    {
        Mode = ProtocalMode.Ask;
        Name = name;
        TryGenerateOrder = tryGenerateOrder;
        TryAnalysisGen = tryAnalysis;
        Interval = timeout;
    }

    /// <summary>
    /// 只发送; 串口等待占用的时间为 interval
    /// </summary>
    public Protocal(string name, TryGenerateOrderDynamic tryGenerateOrder, TimeSpan interval)
    {
        // TryAnalysisGen is not assigned in this mode, so it stays null.
        Mode = ProtocalMode.Send;
        Name = name;
        TryGenerateOrder = tryGenerateOrder;
        Interval = interval;
    }
}
