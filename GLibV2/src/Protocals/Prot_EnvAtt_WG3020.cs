using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// WG3020 可调光衰减器, 文本行协议(行尾 \r\n):
/// *IDN? → 识别(含型号); WAV 波长 → OK; ATT 衰减(0.1dB) → OK; ATT? → 衰减
/// </summary>
public class Prot_EnvAtt_WG3020 : IProt_Att
{
    /// <summary>
    /// 已校准的波长(nm)
    /// </summary>
    public static int[] WavelengthArr { get; } = { 1310, 1490, 1550, 1625 };

    public Prot_EnvAtt_WG3020() : this("WG3020") { }

    /// <summary>
    /// This lets subclasses change only the model that Idn must find.
    /// </summary>
    protected Prot_EnvAtt_WG3020(string model)
    {
        // Idn is set here because the model is only known at construction.
        Idn = AsciiLine.Idn(model);
    }

    public Protocal Idn { get; }

    /// <summary>
    /// Attenuation is sent in one decimal, so 12.34 becomes "ATT 12.3".
    /// </summary>
    public Protocal<bool> SetAtt { get; } = Set(nameof(SetAtt), a => string.Format(Inv, "ATT {0:0.0}", a[0]));

    public Protocal<bool>? SetWavelength { get; } = Set(nameof(SetWavelength), a => $"WAV {a[0]}");

    public Protocal<double?>? GetAtt { get; } = Ask<double?>(nameof(GetAtt), _ => "ATT?", s => ParseDouble(s));
}
