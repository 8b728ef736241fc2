using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// Yokogawa AQ2200 衰减模块(SCPI, 行尾 \n; args[0] 为插槽):
/// *IDN?; :INPut槽:WAVelength 波长NM; :INPut槽:ATTenuation 衰减; :INPut槽:ATTenuation? → 衰减(dB);
/// 设置指令后接 ;:SYSTem:ERRor? → 错误号,"说明", 0 为设备已接受
/// </summary>
public class Prot_EnvAtt_AQ2200 : IProt_Att
{
    public Protocal Idn { get; } = AsciiLine.Idn("YOKOGAWA", eol: "\n");

    /// <summary>
    /// args are slot and dB. Slot 1 with 5 gives ":INPut1:ATTenuation 5.000;:SYSTem:ERRor?".
    /// </summary>
    public Protocal<bool> SetAtt { get; } = Ask(nameof(SetAtt), a => string.Format(Inv, ":INPut{0}:ATTenuation {1:0.000};:SYSTem:ERRor?", a[0], a[1]), Accepted, "\n");

    public Protocal<bool>? SetWavelength { get; } = Ask(nameof(SetWavelength), a => $":INPut{a[0]}:WAVelength {a[1]}NM;:SYSTem:ERRor?", Accepted, "\n");

    public Protocal<double?>? GetAtt { get; } = Ask<double?>(nameof(GetAtt), a => $":INPut{a[0]}:ATTenuation?", s => ParseDouble(s), "\n");

    /// <summary>
    /// A reply like 0,"..." is accepted. Any other number gives false, and a non-numeric field
    /// throws.
    /// </summary>
    private static bool Accepted(string error) => int.Parse(error.Split(',')[0], Inv) == 0;
}
