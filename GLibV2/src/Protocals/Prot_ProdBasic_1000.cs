/*
 * Implements the basic meter interface for the 1000 meter. Only identify, wavelength, power and
 * ratio commands are built, each a text line ending in \r\n. Every other member returns null, so
 * callers must check for support. The protected constructor lets a subclass reuse this command set
 * with another model string for identification.
 */
using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// Basic-1000 单机光功率计(1000, 1000R, 1000S), 文本行协议(行尾 \r\n), 设置指令应答 OK/ERR:
/// *IDN? → 识别(含 BASIC-1000, 1000mini 的 BASIC-1000MINI 亦含); WAV 波长; WAV? → 波长; POW? → 功率(dBm);
/// RATIO 修正值(当前波长, dB, 进入修正模式); RATIO:EXIT 退出修正模式; WIPE:RATIO.
/// 其余成员设备没有, 为 null
/// </summary>
public class Prot_ProdBasic_1000 : IProt_ProdOpm_Basic
{
    public Prot_ProdBasic_1000() : this("BASIC-1000") { }

    protected Prot_ProdBasic_1000(string model)
    {
        // Idn accepts any reply line that contains the model, so "BASIC-1000" also matches a
        // BASIC-1000MINI reply.
        Idn = AsciiLine.Idn(model);
    }

    public Protocal Idn { get; }

    public Protocal<int?>? GetWavelength { get; } = Ask<int?>(nameof(GetWavelength), _ => "WAV?", s => int.Parse(s));

    public Protocal<bool>? SetWavelength { get; } = Set(nameof(SetWavelength), a => $"WAV {a[0]}");

    public Protocal<float?>? GetPower { get; } = Ask<float?>(nameof(GetPower), _ => "POW?", s => (float)ParseDouble(s));

    /// <summary>
    /// Formatted with three decimals in invariant culture. 0.5 is sent as "RATIO 0.500".
    /// </summary>
    public Protocal<bool>? SetRatio { get; } = Set(nameof(SetRatio), a => string.Format(Inv, "RATIO {0:0.000}", a[0]));

    /// <summary>
    /// Not part of the interface, so callers reach it only through this class type.
    /// </summary>
    public Protocal<bool> ExitRatioMode { get; } = Set(nameof(ExitRatioMode), _ => "RATIO:EXIT");

    public Protocal<bool>? WipeRatio { get; } = Set(nameof(WipeRatio), _ => "WIPE:RATIO");

    public Protocal<(string Model, string SN)?>? GetVer => null;
    public Protocal<bool>? SetName => null;
    public Protocal<bool>? SetSn => null;
    public Protocal<bool>? WipeLinear => null;
    public Protocal<bool>? EnterCalMode => null;
    public Protocal<bool>? SetLevel => null;
    public Protocal<bool>? SetLinear => null;
    public Protocal<bool>? SaveCal => null;
    public Protocal<bool>? ExitCalMode => null;
    public Protocal<bool>? SetIso => null;
    public Protocal<bool>? WipeHistory => null;
    public Protocal<int?>? GetHistoryCount => null;
    public Protocal<OpmRecord?>? GetHistory => null;
    public Protocal<bool>? TurnVfl => null;
    public Protocal<bool>? SetVflPower => null;
    public Protocal<bool>? CalVflPower => null;
    public Protocal<bool>? SetBTName => null;
    public Protocal<bool>? SetExtraWavelength => null;
    public Protocal<int[]?>? GetExtraWavelengths => null;
}
