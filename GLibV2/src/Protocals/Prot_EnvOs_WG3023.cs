using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// WG3023 光开关, 文本行协议(行尾 \r\n):
/// *IDN? → 识别(含型号); CH 通道 → OK; CH? → 通道
/// </summary>
public class Prot_EnvOs_WG3023 : IProt_Os
{
    public Prot_EnvOs_WG3023() : this("WG3023") { }

    /// <summary>
    /// Subclasses with the same commands pass their own model for identification.
    /// </summary>
    protected Prot_EnvOs_WG3023(string model)
    {
        Idn = AsciiLine.Idn(model);
    }

    public Protocal Idn { get; }

    public Protocal<bool> SetChannel { get; } = Set(nameof(SetChannel), a => $"CH {a[0]}");

    /// <summary>
    /// A non-integer reply is reported as an AnalysisException.
    /// </summary>
    public Protocal<int?> GetChannel { get; } = Ask<int?>(nameof(GetChannel), _ => "CH?", s => int.Parse(s));
}
