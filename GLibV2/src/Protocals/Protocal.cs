/*
 * Protocol definition whose constructor overload picks the mode: generator, parser and timeout
 * give Ask; generator and parser give Answer; generator alone gives Send; generator and interval
 * give Repeat; parser with an optional timeout gives Accept.
 */
namespace GLibV2.Protocals;

public class Protocal : ProtocalBase
{
    /// <summary>
    /// Stays unset for Send and Repeat protocols, whose constructors never assign it.
    /// </summary>
    public TryAnalysisDynamic TryAnalysis { get; protected set; }

    /// <summary>
    /// For derived types such as IdnProtocal, which preset Ask mode and the name "Idn".
    /// </summary>
    protected Protocal()
    {
        Mode = ProtocalMode.Ask;
        Name = "Idn";
    }

    public Protocal(string name, TryGenerateOrderDynamic tryGenerateOrder, TryAnalysisDynamic tryAnalysis, TimeSpan timeout)
    {
        Mode = ProtocalMode.Ask;
        Name = name;
        TryGenerateOrder = tryGenerateOrder;
        TryAnalysis = tryAnalysis;
        Interval = timeout;
    }

    public Protocal(string name, TryGenerateOrderDynamic tryGenerateOrder, TryAnalysisDynamic tryAnalysis)
    {
        Mode = ProtocalMode.Answer;
        Name = name;
        TryGenerateOrder = tryGenerateOrder;
        TryAnalysis = tryAnalysis;
    }

    public Protocal(string name, TryGenerateOrderDynamic tryGenerateOrder)
    {
        Mode = ProtocalMode.Send;
        Name = name;
        TryGenerateOrder = tryGenerateOrder;
    }

    public Protocal(string name, TryGenerateOrderDynamic tryGenerateOrder, TimeSpan interval)
    {
        Mode = ProtocalMode.Repeat;
        Name = name;
        TryGenerateOrder = tryGenerateOrder;
        Interval = interval;
    }

    public Protocal(string name, TryAnalysisDynamic tryAnalysis, TimeSpan? timeout)
    {
        Mode = ProtocalMode.Accept;
        Name = name;
        TryAnalysis = tryAnalysis;
        // Interval holds the Accept timeout, and a null timeout is stored as is.
        Interval = timeout;
    }
}
