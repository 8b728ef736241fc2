using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// GW Instek GPD-X303S 程控电源(行尾 \n):
/// *IDN? → "GW INSTEK,GPD-3303S,SN:...,V..."; REMOTE; LOCAL; IOUT通道? → "0.512A"; VOUT通道? → "5.000V".
/// REMOTE/LOCAL 没有应答, 其后跟 *IDN?: 首行即识别时说明指令已被接受(出错时先回错误信息)
/// </summary>
public class Prot_PowerSupply_GPDX303S : IProt_PowerSupply
{
    public Protocal Idn { get; } = AsciiLine.Idn("GPD", eol: "\n");

    /// <summary>
    /// The two commands go in one write. The result is true only if the first reply line is the
    /// identity.
    /// </summary>
    public Protocal<bool> LocalMode { get; } = Ask(nameof(LocalMode), _ => "LOCAL\n*IDN?", s => s.Contains("GPD"), "\n");

    public Protocal<bool> RemoteMode { get; } = Ask(nameof(RemoteMode), _ => "REMOTE\n*IDN?", s => s.Contains("GPD"), "\n");

    /// <summary>
    /// "0.512A" gives 0.512. Current and voltage take the output channel as args[0].
    /// </summary>
    public Protocal<double?> OutCurrent { get; } = Ask<double?>(nameof(OutCurrent), a => $"IOUT{a[0]}?", s => ParseDouble(s, "A"), "\n");

    public Protocal<double?> OutVolt { get; } = Ask<double?>(nameof(OutVolt), a => $"VOUT{a[0]}?", s => ParseDouble(s, "V"), "\n");
}
