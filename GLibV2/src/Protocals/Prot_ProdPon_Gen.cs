/*
 * Implements the PON meter interface over text lines. PON-specific commands carry a burst flag
 * sent as 1 or 0 and are built here. Commands shared with the general meter are forwarded to one
 * static Prot_ProdBasic_Gen, so both classes send identical lines for them. Whole threshold-group
 * reads and writes return null. Timestamps use the fixed 14-digit format, both when setting the
 * clock and when parsing history.
 */
using System.Globalization;
using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// PON 光功率计, 文本行协议(行尾 \r\n), 设置指令应答 OK/ERR.
/// 与单机光功率计相同的指令(VER?, NAME, SN, CAL:*, ISO, RATIO, VFL, VFL:POWER, BT:NAME, WIPE:*, HIST:COUNT?)见 <see cref="Prot_ProdBasic_Gen"/>, 另有:
/// WAV 波长,突发(1/0); POW? 波长,突发 → 功率(dBm); TIME yyyyMMddHHmmss;
/// HIST? 序号 → yyyyMMddHHmmss;波长,功率;波长,功率...; TH:NAME? 阈值组 → 名称; TH:NAME 阈值组,名称;
/// TH? 阈值组,波长 → 通过,不通过; TH 阈值组,波长,通过,不通过; OFFSET? 波长,突发 → 补偿; OFFSET 波长,突发,补偿; WIPE:OFFSET.
/// 阈值组整组读写(2G10)不支持
/// </summary>
public class Prot_ProdPon_Gen : IProt_ProdOpm_Pon
{
    public const string TimeFormat = "yyyyMMddHHmmss";

    /// <summary>
    /// Shared by all instances. The forwarding members return its Protocal objects directly.
    /// </summary>
    private static readonly Prot_ProdBasic_Gen Basic = new();

    public Protocal Idn { get; } = AsciiLine.Idn("PON");

    public Protocal<int?>? GetHistoryCount => Basic.GetHistoryCount;

    /// <summary>
    /// A reply such as "T;1310,-10.5;1490,-12.0", where T is the 14-digit time, splits on ';' into
    /// the time and two records.
    /// </summary>
    public Protocal<PonRecord?>? GetHistory { get; } = Ask(nameof(GetHistory), a => $"HIST? {a[0]}", s =>
    {
        var parts = s.Split(';');
        // A reply holding only the time gives an empty record array. A record without a comma
        // throws on r[1].
        var records = parts[1..].Select(r => r.Split(',')).Select(r => new OpmRecord(int.Parse(r[0]), (float)ParseDouble(r[1])));
        // ParseExact throws on any other time layout, and the reply turns that into an analysis
        // error.
        return new PonRecord(records.ToArray(), DateTime.ParseExact(parts[0], TimeFormat, Inv));
    });

    public Protocal<(int Wavelength, ThresholdRecord Record)[]?>? GetThresholdSet => null;

    public Protocal<bool>? SetThresholdSet => null;

    public Protocal<string?>? GetThresholdName { get; } = Ask<string?>(nameof(GetThresholdName), a => $"TH:NAME? {a[0]}", s => s);

    /// <summary>
    /// Args are group and name. (2, "A") sends "TH:NAME 2,A".
    /// </summary>
    public Protocal<bool>? SetThresholdName { get; } = Set(nameof(SetThresholdName), a => $"TH:NAME {a[0]},{a[1]}");

    public Protocal<ThresholdRecord?>? GetThreshold { get; } = Ask(nameof(GetThreshold), a => $"TH? {a[0]},{a[1]}",
        s => s.Split(',') is [var pass, var fail] ? new ThresholdRecord((float)ParseDouble(pass), (float)ParseDouble(fail)) : null);

    /// <summary>
    /// Args are group, wavelength and a ThresholdRecord; any other third argument throws before
    /// sending. (1, 1490, record with Pass -20 and Fail -25) sends "TH 1,1490,-20.00,-25.00".
    /// </summary>
    public Protocal<bool>? SetThreshold { get; } = Set(nameof(SetThreshold), a => a[2] is ThresholdRecord r
        ? string.Format(Inv, "TH {0},{1},{2:0.00},{3:0.00}", a[0], a[1], r.Pass, r.Fail) : throw new ArgumentException("args[2] is ThresholdRecord"));

    public Protocal<float?>? GetOffset { get; } = Ask<float?>(nameof(GetOffset), a => $"OFFSET? {a[0]},{Bit(a[1])}", s => (float)ParseDouble(s));

    public Protocal<bool>? SetOffset { get; } = Set(nameof(SetOffset), a => string.Format(Inv, "OFFSET {0},{1},{2:0.00}", a[0], Bit(a[1]), a[2]));

    public Protocal<bool>? WipeOffset { get; } = Set(nameof(WipeOffset), _ => "WIPE:OFFSET");

    public Protocal<(string Model, string SN)?>? GetVer => Basic.GetVer;
    public Protocal<bool>? SetName => Basic.SetName;
    public Protocal<bool>? SetSn => Basic.SetSn;

    /// <summary>
    /// (1490, true) sends "WAV 1490,1".
    /// </summary>
    public Protocal<bool>? SetWavelength { get; } = Set(nameof(SetWavelength), a => $"WAV {a[0]},{Bit(a[1])}");

    public Protocal<bool>? WipeHistory => Basic.WipeHistory;
    public Protocal<bool>? WipeLinear => Basic.WipeLinear;
    public Protocal<bool>? WipeRatio => Basic.WipeRatio;
    public Protocal<bool>? EnterCalMode => Basic.EnterCalMode;
    public Protocal<bool>? SaveCal => Basic.SaveCal;
    public Protocal<bool>? ExitCalMode => Basic.ExitCalMode;
    public Protocal<bool>? SetIso => Basic.SetIso;
    public Protocal<bool>? SetLevel => Basic.SetLevel;
    public Protocal<bool>? SetLinear => Basic.SetLinear;
    public Protocal<bool>? SetRatio => Basic.SetRatio;
    public Protocal<bool>? TurnVfl => Basic.TurnVfl;
    public Protocal<bool>? SetVflPower => Basic.SetVflPower;

    /// <summary>
    /// The power query names both the wavelength and the burst mode. (1310, false) sends "POW?
    /// 1310,0".
    /// </summary>
    public Protocal<float?>? GetPower { get; } = Ask<float?>(nameof(GetPower), a => $"POW? {a[0]},{Bit(a[1])}", s => (float)ParseDouble(s));

    /// <summary>
    /// 以本机时间设置仪表时钟
    /// </summary>
    public Protocal<bool>? SetTime { get; } = Set(nameof(SetTime), _ => "TIME " + DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture));

    public Protocal<bool>? SetBTName => Basic.SetBTName;

    /// <summary>
    /// Casts to bool, so a burst argument that is not a bool throws inside the order builder and is
    /// reported as a failed order.
    /// </summary>
    private static int Bit(object isBrust) => (bool)isBrust ? 1 : 0;
}
