using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// 2S02 可调光衰减器, 文本行协议(行尾 \r\n):
/// *IDN? → 识别(含 2S02); ATT 波长,衰减 → OK
/// </summary>
public class Prot_EnvAtt_2S02 : IProt_Att
{
    public Protocal Idn { get; } = AsciiLine.Idn("2S02");

    /// <summary>
    /// args are wavelength and attenuation. For example, 1550 and 10.5 give "ATT 1550,10.50".
    /// </summary>
    public Protocal<bool> SetAtt { get; } = Set(nameof(SetAtt), a => string.Format(Inv, "ATT {0},{1:0.00}", a[0], a[1]));

    /// <summary>
    /// 波长随衰减一同设置
    /// </summary>
    public Protocal<bool>? SetWavelength => null;

    /// <summary>
    /// 设备不支持查询
    /// </summary>
    public Protocal<double?>? GetAtt => null;
}
