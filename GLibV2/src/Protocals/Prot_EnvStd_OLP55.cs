using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// OLP-55 光功率计, 文本行协议(行尾 \r\n):
/// *IDN? → 识别(含 OLP-55); WAV 波长 → OK; WAV? → 波长; MODE ABS(绝对功率 dBm) → OK; POW? → 功率
/// </summary>
public class Prot_EnvStd_OLP55 : IProt_EnvStd
{
    public Protocal Idn { get; } = AsciiLine.Idn("OLP-55");

    public Protocal<bool> SetWavelength { get; } = Set(nameof(SetWavelength), a => $"WAV {a[0]}");

    public Protocal<int?> GetWavelength { get; } = Ask<int?>(nameof(GetWavelength), _ => "WAV?", s => int.Parse(s));

    /// <summary>
    /// This is not part of IProt_EnvStd, so callers must use this type. GetPower gives dBm only
    /// after MODE ABS.
    /// </summary>
    public Protocal<bool> SetMeasureMode { get; } = Set(nameof(SetMeasureMode), _ => "MODE ABS");

    public Protocal<float?> GetPower { get; } = Ask<float?>(nameof(GetPower), _ => "POW?", s => (float)ParseDouble(s));
}
