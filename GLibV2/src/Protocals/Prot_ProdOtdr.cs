using static GLibV2.Protocals.AsciiLine;

namespace GLibV2.Protocals;

/// <summary>
/// OTDR, 文本行协议(行尾 \r\n), 设置指令应答 OK/ERR:
/// *IDN? → 识别(含 OTDR); OTDR:START 进入测试设置(清除参数); OTDR:WAV 波长; OTDR:PULSE 脉宽; OTDR:RANGE 量程;
/// OTDR:AVG 平均时间(秒, 1-180); OTDR:RES DEFAULT/HIGH/LOW; OTDR:TEST → 测试完成时应答 DONE, 参数未设置全时应答 ERR
/// </summary>
public class Prot_ProdOtdr : IProt_Otdr
{
    /// <summary>
    /// 仪表最长的平均时间
    /// </summary>
    public static readonly TimeSpan MaxAvgTime = TimeSpan.FromSeconds(180);

    public Protocal Idn { get; } = AsciiLine.Idn("OTDR");

    public Protocal<bool> StartOtdr { get; } = Set(nameof(StartOtdr), _ => "OTDR:START");

    public Protocal<bool> SetWavelength { get; } = Set(nameof(SetWavelength), a => $"OTDR:WAV {a[0]}");

    public Protocal<bool> SetPluse { get; } = Set(nameof(SetPluse), a => $"OTDR:PULSE {a[0]}");

    public Protocal<bool> SetRange { get; } = Set(nameof(SetRange), a => $"OTDR:RANGE {a[0]}");

    /// <summary>
    /// Fractional seconds are dropped, so 90.7 s sends "OTDR:AVG 90".
    /// </summary>
    public Protocal<bool> SetAvgTime { get; } = Set(nameof(SetAvgTime), a => $"OTDR:AVG {(int)((TimeSpan)a[0]).TotalSeconds}");

    /// <summary>
    /// High sends "OTDR:RES HIGH".
    /// </summary>
    public Protocal<bool> SetResolution { get; } = Set(nameof(SetResolution), a => $"OTDR:RES {((OtdrResolution)a[0]).ToString().ToUpperInvariant()}");

    /// <summary>
    /// The wait is 180 + 2 = 182 s to cover the longest averaging. Only "DONE" gives true, and
    /// "ERR" gives false.
    /// </summary>
    public Protocal<bool> TestOtdr { get; } = new(nameof(TestOtdr), Order(_ => "OTDR:TEST"), Reply(nameof(TestOtdr), l => l == "DONE"), MaxAvgTime + AsciiLine.Timeout);
}
