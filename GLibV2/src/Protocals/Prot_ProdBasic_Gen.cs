/*
 * Builds the full text-line command set of the general optical meter, with each property a
 * Protocal created once per instance. Setting commands go through Set, so only an exact OK reply
 * counts as success. Queries parse the first reply line. A reply in an unexpected form throws
 * inside the parser and becomes an analysis error, unless the pattern match returns null. Numbers
 * are formatted with invariant culture, so decimal points are dots.
 */
using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// 通用单机光功率计, 文本行协议(行尾 \r\n), 设置指令应答 OK/ERR:
/// *IDN? → 识别(含 OPM); VER? → 型号,序列号; NAME 型号; SN 序列号; WAV 波长; WAV? → 波长; POW? → 功率(dBm);
/// CAL:ENTER; CAL:LEVEL 档位; CAL:LINEAR 点(1/2),功率; CAL:SAVE; CAL:EXIT;
/// RATIO 修正值(当前波长, dB); ISO 1490/1550; WIPE:LINEAR; WIPE:RATIO; WIPE:HISTORY;
/// HIST:COUNT? → 条数; HIST? 序号 → 波长,功率; VFL 1/0,频率; VFL:POWER 功率; VFL:CAL 当前功率;
/// BT:NAME 蓝牙名; EXWAV:ADD 波长; EXWAV:DEL 波长; EXWAV? → 波长,波长,...
/// </summary>
public class Prot_ProdBasic_Gen : IProt_ProdOpm_Basic
{
    public Protocal Idn { get; } = AsciiLine.Idn("OPM");

    /// <summary>
    /// A reply without exactly one comma gives null rather than an error. "M1,S1" gives ("M1",
    /// "S1").
    /// </summary>
    public Protocal<(string Model, string SN)?>? GetVer { get; } = Ask<(string Model, string SN)?>(nameof(GetVer), _ => "VER?", s => s.Split(',') is [var model, var sn] ? (model, sn) : null);

    public Protocal<bool>? SetName { get; } = Set(nameof(SetName), a => $"NAME {a[0]}");

    public Protocal<bool>? SetSn { get; } = Set(nameof(SetSn), a => $"SN {a[0]}");

    public Protocal<int?>? GetWavelength { get; } = Ask<int?>(nameof(GetWavelength), _ => "WAV?", s => int.Parse(s));

    public Protocal<bool>? SetWavelength { get; } = Set(nameof(SetWavelength), a => $"WAV {a[0]}");

    public Protocal<bool>? WipeLinear { get; } = Set(nameof(WipeLinear), _ => "WIPE:LINEAR");

    public Protocal<bool>? WipeRatio { get; } = Set(nameof(WipeRatio), _ => "WIPE:RATIO");

    public Protocal<float?>? GetPower { get; } = Ask<float?>(nameof(GetPower), _ => "POW?", s => (float)ParseDouble(s));

    public Protocal<bool>? EnterCalMode { get; } = Set(nameof(EnterCalMode), _ => "CAL:ENTER");

    public Protocal<bool>? SetLevel { get; } = Set(nameof(SetLevel), a => $"CAL:LEVEL {a[0]}");

    /// <summary>
    /// Args are point and power. Point 1 with power -10 sends "CAL:LINEAR 1,-10.00".
    /// </summary>
    public Protocal<bool>? SetLinear { get; } = Set(nameof(SetLinear), a => string.Format(Inv, "CAL:LINEAR {0},{1:0.00}", a[0], a[1]));

    public Protocal<bool>? SaveCal { get; } = Set(nameof(SaveCal), _ => "CAL:SAVE");

    public Protocal<bool>? ExitCalMode { get; } = Set(nameof(ExitCalMode), _ => "CAL:EXIT");

    public Protocal<bool>? SetRatio { get; } = Set(nameof(SetRatio), a => string.Format(Inv, "RATIO {0:0.000}", a[0]));

    public Protocal<bool>? SetIso { get; } = Set(nameof(SetIso), a => $"ISO {a[0]}");

    public Protocal<bool>? WipeHistory { get; } = Set(nameof(WipeHistory), _ => "WIPE:HISTORY");

    public Protocal<int?>? GetHistoryCount { get; } = Ask<int?>(nameof(GetHistoryCount), _ => "HIST:COUNT?", s => int.Parse(s));

    /// <summary>
    /// The wavelength and power pair becomes an OpmRecord. A reply without exactly two fields gives
    /// null, while a non-numeric field throws.
    /// </summary>
    public Protocal<OpmRecord?>? GetHistory { get; } = Ask(nameof(GetHistory), a => $"HIST? {a[0]}",
        s => s.Split(',') is [var wave, var power] ? new OpmRecord(int.Parse(wave), (float)ParseDouble(power)) : null);

    /// <summary>
    /// args[0] must be a bool and is sent as 1 or 0; args[1] is the frequency, sent as given.
    /// (true, 2) sends "VFL 1,2".
    /// </summary>
    public Protocal<bool>? TurnVfl { get; } = Set(nameof(TurnVfl), a => $"VFL {((bool)a[0] ? 1 : 0)},{a[1]}");

    public Protocal<bool>? SetVflPower { get; } = Set(nameof(SetVflPower), a => string.Format(Inv, "VFL:POWER {0:0.00}", a[0]));

    public Protocal<bool>? CalVflPower { get; } = Set(nameof(CalVflPower), a => string.Format(Inv, "VFL:CAL {0:0.00}", a[0]));

    public Protocal<bool>? SetBTName { get; } = Set(nameof(SetBTName), a => $"BT:NAME {a[0]}");

    /// <summary>
    /// Args are wavelength and an add flag. (1625, false) sends "EXWAV:DEL 1625".
    /// </summary>
    public Protocal<bool>? SetExtraWavelength { get; } = Set(nameof(SetExtraWavelength), a => $"EXWAV:{((bool)a[1] ? "ADD" : "DEL")} {a[0]}");

    /// <summary>
    /// Empty entries are dropped, so an empty reply gives an empty array and a trailing comma is
    /// ignored.
    /// </summary>
    public Protocal<int[]?>? GetExtraWavelengths { get; } = Ask<int[]?>(nameof(GetExtraWavelengths), _ => "EXWAV?",
        s => s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());
}
