/*
 * Implements the PON meter commands as binary frames. Each order encodes its arguments as
 * big-endian bytes, wraps them in a frame and passes the frame through Encode. Each reply passes
 * the received bytes through Decode, checks the frame against the same command and parses the
 * payload. Setting commands succeed only when the payload is a single zero byte. All Protocal
 * objects are built in the constructor from the instance helpers Order and Reply. Those helpers
 * call the virtual Encode and Decode at send and receive time, so a subclass changes the line form
 * for every command at once.
 */
using System.Buffers.Binary;
using System.Text;

namespace GLibV2.Protocals;

/// <summary>
/// PON 光功率计(2G10), 二进制帧: A5 命令 长度 数据 校验(命令、长度与数据之和的低字节); 应答为同一命令的帧.
/// 数据: 波长 u16, 功率/补偿/阈值 f32(均为大端), 突发/开关 1/0, 文本为 ASCII, 时间为 年-2000 月 日 时 分 秒.
/// 设置指令应答数据 00 为成功.
/// 01 识别; 02 版本 → 型号,序列号; 03 型号; 04 序列号; 05 波长(波长,突发); 06 功率(波长,突发) → 功率;
/// 07/08/09 清除记录/线性/修正; 0A/0B/0C 进入/保存/退出校准; 0D ISO(波长); 0E 档位; 0F 线性(点,功率); 10 修正值;
/// 11 VFL(开关,频率); 12 VFL 功率; 13 时间; 14 蓝牙名;
/// 20 记录条数 → u16; 21 记录(序号 u16) → 时间 个数 (波长,功率)...; 22 阈值组(组) → 个数 (波长,通过,不通过)...;
/// 23 设置阈值组(组 个数 (波长,通过,不通过)...); 24 阈值组名称(组) → 名称; 25 设置名称(组 名称);
/// 26 阈值(组,波长) → 通过,不通过; 27 设置阈值(组,波长,通过,不通过); 28 补偿(波长,突发) → 补偿;
/// 29 设置补偿(波长,突发,补偿); 2A 清除补偿; 30 各 ADC 通道功率 → 个数 功率...
/// </summary>
public class Prot_ProdPon_Hex : IProt_ProdOpm_Pon, IProt_ProdCalEx
{
    /// <summary>
    /// First byte of every frame. TryUnframe uses it to tell incomplete data from a bad frame.
    /// </summary>
    public const byte Head = 0xA5;

    public static readonly TimeSpan Timeout = AsciiLine.Timeout;

    public Prot_ProdPon_Hex()
    {
        // Any well-formed command 01 reply identifies the device, and its payload becomes the
        // ASCII result.
        Idn = AsciiLine.Idn(Order(0x01, _ => Array.Empty<byte>()), Reply(0x01, "Idn", p => Encoding.ASCII.GetString(p)));
        GetVer = Ask<(string Model, string SN)?>(nameof(GetVer), 0x02, _ => Array.Empty<byte>(),
            p => Encoding.ASCII.GetString(p).Split(',') is [var model, var sn] ? (model, sn) : null);
        SetName = Set(nameof(SetName), 0x03, a => Text(a[0]));
        SetSn = Set(nameof(SetSn), 0x04, a => Text(a[0]));
        SetWavelength = Set(nameof(SetWavelength), 0x05, a => Cat(U16(a[0]), Bit(a[1])));
        // The payload is a u16 wavelength then a burst byte. (1310, false) gives 05 1E 00, and the
        // reply's first four bytes are read as the power.
        GetPower = Ask<float?>(nameof(GetPower), 0x06, a => Cat(U16(a[0]), Bit(a[1])), p => F32(p, 0));
        WipeHistory = Set(nameof(WipeHistory), 0x07, _ => Array.Empty<byte>());
        WipeLinear = Set(nameof(WipeLinear), 0x08, _ => Array.Empty<byte>());
        WipeRatio = Set(nameof(WipeRatio), 0x09, _ => Array.Empty<byte>());
        EnterCalMode = Set(nameof(EnterCalMode), 0x0A, _ => Array.Empty<byte>());
        SaveCal = Set(nameof(SaveCal), 0x0B, _ => Array.Empty<byte>());
        ExitCalMode = Set(nameof(ExitCalMode), 0x0C, _ => Array.Empty<byte>());
        SetIso = Set(nameof(SetIso), 0x0D, a => U16(a[0]));
        // Convert.ToByte throws for values outside 0-255, so the order fails instead of wrapping.
        SetLevel = Set(nameof(SetLevel), 0x0E, a => new[] { Convert.ToByte(a[0]) });
        SetLinear = Set(nameof(SetLinear), 0x0F, a => Cat(new[] { Convert.ToByte(a[0]) }, F32(a[1])));
        SetRatio = Set(nameof(SetRatio), 0x10, a => F32(a[0]));
        TurnVfl = Set(nameof(TurnVfl), 0x11, a => Cat(Bit(a[0]), new[] { Convert.ToByte(a[1]) }));
        SetVflPower = Set(nameof(SetVflPower), 0x12, a => F32(a[0]));
        // Sends the host clock at the moment the order is built, not when this object was
        // constructed.
        SetTime = Set(nameof(SetTime), 0x13, _ => Time(DateTime.Now));
        SetBTName = Set(nameof(SetBTName), 0x14, a => Text(a[0]));
        // The count is read from the first two payload bytes. A shorter payload throws, which
        // becomes an analysis error.
        GetHistoryCount = Ask<int?>(nameof(GetHistoryCount), 0x20, _ => Array.Empty<byte>(), p => BinaryPrimitives.ReadUInt16BigEndian(p));
        // Payload layout: six time bytes, a record count at byte 6, then six bytes per record (u16
        // wavelength, f32 power). Record i's wavelength is at 7 + 6i and its power at 9 + 6i. The
        // year byte is added to 2000.
        GetHistory = Ask<PonRecord?>(nameof(GetHistory), 0x21, a => U16(a[0]), p => new PonRecord(
            Enumerable.Range(0, p[6]).Select(i => new OpmRecord(BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(7 + i * 6)), F32(p, 9 + i * 6))).ToArray(),
            new DateTime(2000 + p[0], p[1], p[2], p[3], p[4], p[5])));
        // The payload is a count byte then ten bytes per entry (u16 wavelength, f32 pass, f32
        // fail), so entry i starts at 1 + 10i.
        GetThresholdSet = Ask<(int Wavelength, ThresholdRecord Record)[]?>(nameof(GetThresholdSet), 0x22, a => new[] { Convert.ToByte(a[0]) },
            p => Enumerable.Range(0, p[0]).Select(i => ((int)BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(1 + i * 10)), Threshold(p, 3 + i * 10))).ToArray());
        // Args are group and the wavelength and threshold array. They are encoded as group byte,
        // count byte, then ten bytes per entry in the layout GetThresholdSet reads. Any other
        // second argument throws before sending.
        SetThresholdSet = Set(nameof(SetThresholdSet), 0x23, a => a[1] is (int Wavelength, ThresholdRecord Record)[] set
            ? Cat(new[] { Convert.ToByte(a[0]), (byte)set.Length }, Cat(set.Select(t => Cat(U16(t.Wavelength), Threshold(t.Record))).ToArray()))
            : throw new ArgumentException("args[1] is (int, ThresholdRecord)[]"));
        GetThresholdName = Ask<string?>(nameof(GetThresholdName), 0x24, a => new[] { Convert.ToByte(a[0]) }, p => Encoding.ASCII.GetString(p));
        SetThresholdName = Set(nameof(SetThresholdName), 0x25, a => Cat(new[] { Convert.ToByte(a[0]) }, Text(a[1])));
        GetThreshold = Ask<ThresholdRecord?>(nameof(GetThreshold), 0x26, a => Cat(new[] { Convert.ToByte(a[0]) }, U16(a[1])), p => Threshold(p, 0));
        // Encodes a group byte, a u16 wavelength, then pass and fail as f32, giving eleven payload
        // bytes.
        SetThreshold = Set(nameof(SetThreshold), 0x27, a => a[2] is ThresholdRecord r
            ? Cat(new[] { Convert.ToByte(a[0]) }, U16(a[1]), Threshold(r)) : throw new ArgumentException("args[2] is ThresholdRecord"));
        GetOffset = Ask<float?>(nameof(GetOffset), 0x28, a => Cat(U16(a[0]), Bit(a[1])), p => F32(p, 0));
        SetOffset = Set(nameof(SetOffset), 0x29, a => Cat(U16(a[0]), Bit(a[1]), F32(a[2])));
        WipeOffset = Set(nameof(WipeOffset), 0x2A, _ => Array.Empty<byte>());
        // A count byte then four bytes per channel, so channel i's power is at 1 + 4i.
        GetAllPower_Adc_Channel = Ask<float[]?>(nameof(GetAllPower_Adc_Channel), 0x30, _ => Array.Empty<byte>(),
            p => Enumerable.Range(0, p[0]).Select(i => F32(p, 1 + i * 4)).ToArray());
    }

    public Protocal Idn { get; }
    public Protocal<int?>? GetHistoryCount { get; }
    public Protocal<PonRecord?>? GetHistory { get; }
    public Protocal<(int Wavelength, ThresholdRecord Record)[]?>? GetThresholdSet { get; }
    public Protocal<bool>? SetThresholdSet { get; }
    public Protocal<string?>? GetThresholdName { get; }
    public Protocal<bool>? SetThresholdName { get; }
    public Protocal<ThresholdRecord?>? GetThreshold { get; }
    public Protocal<bool>? SetThreshold { get; }
    public Protocal<float?>? GetOffset { get; }
    public Protocal<bool>? SetOffset { get; }
    public Protocal<bool>? WipeOffset { get; }
    public Protocal<(string Model, string SN)?>? GetVer { get; }
    public Protocal<bool>? SetName { get; }
    public Protocal<bool>? SetSn { get; }
    public Protocal<bool>? SetWavelength { get; }
    public Protocal<bool>? WipeHistory { get; }
    public Protocal<bool>? WipeLinear { get; }
    public Protocal<bool>? WipeRatio { get; }
    public Protocal<bool>? EnterCalMode { get; }
    public Protocal<bool>? SaveCal { get; }
    public Protocal<bool>? ExitCalMode { get; }
    public Protocal<bool>? SetIso { get; }
    public Protocal<bool>? SetLevel { get; }
    public Protocal<bool>? SetLinear { get; }
    public Protocal<bool>? SetRatio { get; }
    public Protocal<bool>? TurnVfl { get; }
    public Protocal<bool>? SetVflPower { get; }
    public Protocal<float?>? GetPower { get; }
    public Protocal<bool>? SetTime { get; }
    public Protocal<bool>? SetBTName { get; }
    public Protocal<float[]?>? GetAllPower_Adc_Channel { get; }

    /// <summary>
    /// 组帧: A5 命令 长度 数据 校验
    /// </summary>
    public static byte[] Frame(byte cmd, byte[] payload)
    {
        // Lays out header, command, length and a zero placeholder for the checksum. The length
        // byte is payload.Length cast to byte.
        var frame = Cat(new[] { Head, cmd, (byte)payload.Length }, payload, new byte[1]);
        // The checksum is the low byte of the sum over command, length and payload, excluding the
        // header. Command 05 with payload 05 1E 00 gives 05 + 03 + 05 + 1E + 00 = 2B.
        frame[^1] = (byte)frame[1..^1].Sum(b => b);
        return frame;
    }

    /// <summary>
    /// 从帧中取出数据; 帧未收完为 false, 帧头、命令、长度或校验不符时给出异常
    /// </summary>
    public static bool TryUnframe(byte[] data, byte cmd, out byte[]? payload, out string? error)
    {
        payload = null;
        error = null;
        // Data too short for the length byte, or shorter than length plus four bytes, is
        // incomplete.
        if (data.Length < 3 || data.Length < data[2] + 4)
        {
            // Incomplete data that is empty or starts with the header returns false with a null
            // error. A short buffer with another first byte falls through to the error.
            if (data.Length == 0 || data[0] == Head) return false;
        }
        else if (data[0] == Head && data[1] == cmd && data.Length == data[2] + 4 && (byte)data[1..^1].Sum(b => b) == data[^1])
        {
            // The payload excludes the header, command, length and checksum bytes.
            payload = data[3..^1];
            return true;
        }
        error = "bad frame";
        return false;
    }

    /// <summary>
    /// 帧写到线路上的形式
    /// </summary>
    protected virtual byte[] Encode(byte[] frame) => frame;

    /// <summary>
    /// 线路上收到的数据还原为帧; 未收完为 null
    /// </summary>
    protected virtual byte[]? Decode(byte[] data) => data;

    private TryGenerateOrderDynamic Order(byte cmd, Func<object[], byte[]> payload)
    {
        // The frame is built and passed through Encode on each call, so an Encode override applies
        // to every order.
        return AsciiLine.Order(args => Encode(Frame(cmd, payload(args))));
    }

    private TryAnalysisGen<T> Reply<T>(byte cmd, string name, Func<byte[], T?> parse)
    {
        return (byte[] data, out T? result, out AnalysisException? ex) =>
        {
            result = default;
            ex = null;
            byte[]? frame;
            // A FormatException from Decode becomes an analysis error that carries the received
            // bytes as ASCII text.
            try { frame = Decode(data); }
            catch (FormatException e) { ex = new AnalysisException(Encoding.ASCII.GetString(data), e, name); return false; }
            // Null from Decode means the data is not yet a whole frame, so no error is set.
            if (frame == null) return false;
            if (!TryUnframe(frame, cmd, out var payload, out var error))
            {
                // Only a bad frame sets ex. Incomplete data returns false with a null ex.
                if (error != null) ex = new AnalysisException(data, name);
                return false;
            }
            try
            {
                // The payload is non-null here because TryUnframe returned true.
                result = parse(payload!);
                return true;
            }
            catch (Exception e)
            {
                // Parse failures, such as a payload too short for the fields read, report the
                // received bytes as dash-separated hex.
                ex = new AnalysisException(BitConverter.ToString(data), e, name);
                return false;
            }
        };
    }

    private Protocal<T> Ask<T>(string name, byte cmd, Func<object[], byte[]> payload, Func<byte[], T?> parse)
    {
        return new Protocal<T>(name, Order(cmd, payload), Reply(cmd, name, parse), Timeout);
    }

    private Protocal<bool> Set(string name, byte cmd, Func<object[], byte[]> payload)
    {
        // Success requires a payload of exactly one zero byte. A payload of 01, or an empty
        // payload, gives false.
        return Ask(name, cmd, payload, p => p is [0]);
    }

    /// <summary>
    /// Joins the parts in order into one payload.
    /// </summary>
    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// The cast throws if the argument is not a string.
    /// </summary>
    private static byte[] Text(object s) => Encoding.ASCII.GetBytes((string)s);

    private static byte[] Bit(object b) => new[] { (byte)((bool)b ? 1 : 0) };

    private static byte[] U16(object v)
    {
        var bytes = new byte[2];
        // Convert.ToUInt16 accepts any convertible number and throws outside 0-65535. 1490 gives
        // 05 D2.
        BinaryPrimitives.WriteUInt16BigEndian(bytes, Convert.ToUInt16(v));
        return bytes;
    }

    private static byte[] F32(object v)
    {
        var bytes = new byte[4];
        // The value is converted to float first, so a double argument is rounded to float
        // precision.
        BinaryPrimitives.WriteSingleBigEndian(bytes, Convert.ToSingle(v));
        return bytes;
    }

    /// <summary>
    /// Reads the four bytes at offset. Fewer than four remaining bytes makes the read throw.
    /// </summary>
    private static float F32(byte[] p, int offset) => BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(offset));

    /// <summary>
    /// Eight bytes, pass then fail, in the same layout Threshold(p, offset) reads back.
    /// </summary>
    private static byte[] Threshold(ThresholdRecord r) => Cat(F32(r.Pass), F32(r.Fail));

    private static ThresholdRecord Threshold(byte[] p, int offset) => new(F32(p, offset), F32(p, offset + 4));

    /// <summary>
    /// The year is stored as its offset from 2000 in one byte, matching the 2000 + p[0] used when
    /// history is read.
    /// </summary>
    private static byte[] Time(DateTime t) => new[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };
}
