/*
 * Builds SCPI commands, each ending in \n, for a power meter module addressed by slot and channel.
 * Setting the wavelength and starting continuous measurement are sent without waiting for a reply.
 * The queries parse one reply line.
 */
using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// Yokogawa AQ2200 光功率计模块(SCPI, 行尾 \n; args 为 插槽, 通道[, 波长]):
/// *IDN?; :SENSe槽:CHANnel通道:POWer:WAVelength 波长NM; 同名查询 → 波长(m);
/// :INITiate槽:CHANnel通道:CONTinuous ON; 同名查询 → 1/0; :FETCh槽:CHANnel通道:POWer? → 功率(dBm)
/// </summary>
public class Prot_EnvStd_AQ2200 : IProt_EnvStd_AQ
{
    public Protocal Idn { get; } = AsciiLine.Idn("YOKOGAWA", eol: "\n");

    /// <summary>
    /// Args are slot, channel and wavelength in nm.
    /// </summary>
    public Protocal<bool> SetWavelength { get; } = Send(nameof(SetWavelength), a => $":SENSe{a[0]}:CHANnel{a[1]}:POWer:WAVelength {a[2]}NM", "\n");

    /// <summary>
    /// The module reports wavelength in metres. 1.31E-06 times 1e9 is rounded to 1310, which
    /// removes the floating-point error.
    /// </summary>
    public Protocal<int?> GetWavelength { get; } = Ask<int?>(nameof(GetWavelength), a => $":SENSe{a[0]}:CHANnel{a[1]}:POWer:WAVelength?", s => (int)Math.Round(ParseDouble(s) * 1e9), "\n");

    public Protocal<float?> GetPower { get; } = Ask<float?>(nameof(GetPower), a => $":FETCh{a[0]}:CHANnel{a[1]}:POWer?", s => (float)ParseDouble(s), "\n");

    public Protocal<bool> SetContinuousMeasure { get; } = Send(nameof(SetContinuousMeasure), a => $":INITiate{a[0]}:CHANnel{a[1]}:CONTinuous ON", "\n");

    /// <summary>
    /// Only a reply of exactly 1 counts as running. Any other reply gives false.
    /// </summary>
    public Protocal<bool> CheckContinuousMeasure { get; } = Ask(nameof(CheckContinuousMeasure), a => $":INITiate{a[0]}:CHANnel{a[1]}:CONTinuous?", s => s == "1", "\n");
}
