/*
 * Drives an 8-channel relay board with raw bytes. Idn sends a single status byte and accepts the
 * reply once it holds at least eight newlines, one line per channel. SetDelay builds a four-byte
 * switch command that expects no reply. Its last byte is the low byte of the sum of the first
 * three.
 */
using System.Text;

namespace GLibV2.Protocals;

/// <summary>
/// LCUS 8 路继电器板:
/// 开关 A0 通道 01(开)/00(关) 校验(前三字节和的低字节), 板子不应答;
/// 状态查询 FF → 每路一行 "CHn:ON" / "CHn:OFF"
/// </summary>
public class Prot_Delay_LCUSX8 : IProt_Delay
{
    public const int ChannelCount = 8;

    public Protocal Idn { get; } = AsciiLine.Idn(AsciiLine.Order(_ => new byte[] { 0xFF }),
        (byte[] data, out string? result, out AnalysisException? ex) =>
        {
            var text = Encoding.ASCII.GetString(data);
            // With fewer than eight lines the result is null, so identification is not complete.
            result = text.Count(c => c == '\n') >= ChannelCount ? text.Trim() : null;
            ex = null;
            return result != null;
        });

    /// <summary>
    /// args: 通道(1-8), 是否开
    /// </summary>
    public Protocal<bool> SetDelay { get; } = new(nameof(SetDelay), AsciiLine.Order(args =>
    {
        if (args.Length != 2 || args[0] is not int channel || channel is < 1 or > ChannelCount || args[1] is not bool on)
        {
            throw new ArgumentOutOfRangeException(nameof(args), "args[0] is channel: from 1 to 8, args[1] is bool");
        }
        var order = new byte[] { 0xA0, (byte)channel, (byte)(on ? 1 : 0), 0 };
        // The sum stays at or below 0xA9 for valid input. For example, channel 3 on gives A0 + 03
        // + 01 = A4.
        order[3] = (byte)(order[0] + order[1] + order[2]);
        return order;
    }), AsciiLine.Timeout);
}
