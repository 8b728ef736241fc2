using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// Yokogawa AQ2200 衰减模块(SCPI, 行尾 \n; args[0] 为插槽):
/// *IDN?; :INPut槽:WAVelength 波长NM; :INPut槽:ATTenuation 衰减; :INPut槽:ATTenuation? → 衰减(dB)
/// </summary>
public class Prot_EnvAtt_AQ2200 : IProt_Att
{
    public Protocal Idn { get; } = AsciiLine.Idn("YOKOGAWA", eol: "\n");

    public Protocal<bool> SetAtt { get; } = Send(nameof(SetAtt), a => string.Format(Inv, ":INPut{0}:ATTenuation {1:0.000}", a[0], a[1]), "\n");

    public Protocal<bool>? SetWavelength { get; } = Send(nameof(SetWavelength), a => $":INPut{a[0]}:WAVelength {a[1]}NM", "\n");

    public Protocal<double?>? GetAtt { get; } = Ask<double?>(nameof(GetAtt), a => $":INPut{a[0]}:ATTenuation?", s => ParseDouble(s), "\n");
}
