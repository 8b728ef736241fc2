using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// JW8402 光开关, 文本行协议(行尾 \r\n):
/// *IDN? → 识别(含 JW8402); SW 通道 → OK; SW? → 通道
/// </summary>
public class Prot_EnvOs_JW8402 : IProt_Os
{
    public Protocal Idn { get; } = AsciiLine.Idn("JW8402");

    /// <summary>
    /// For example, channel 3 gives "SW 3", and the device answers OK.
    /// </summary>
    public Protocal<bool> SetChannel { get; } = Set(nameof(SetChannel), a => $"SW {a[0]}");

    /// <summary>
    /// A non-integer reply throws and is reported as an AnalysisException.
    /// </summary>
    public Protocal<int?> GetChannel { get; } = Ask<int?>(nameof(GetChannel), _ => "SW?", s => int.Parse(s));
}
