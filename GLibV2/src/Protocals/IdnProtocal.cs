/*
 * Ask-mode protocol; the implicit protected base constructor fixes the mode and the name "Idn",
 * and the timeout becomes Interval.
 */
namespace GLibV2.Protocals;

public sealed class IdnProtocal : Protocal
{
    public IdnProtocal(TryGenerateOrderDynamic tryGenerateOrder, TryAnalysisDynamic tryAnalysis, TimeSpan timeout)
    {
        TryGenerateOrder = tryGenerateOrder;
        TryAnalysis = tryAnalysis;
        Interval = timeout;
    }
}
