// Stand-ins for the maker's PON power meters: the ASCII set of Prot_ProdPon_Gen, and the frames of
// Prot_ProdPon_Hex (binary) and Prot_ProdPon_3G10HexString (hex text) over the same meter.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace InstrumentStub;

/// <summary>
/// A PON power meter. The reading at a wavelength is the level given plus the offset kept for it, and every
/// reading is kept in the history with the meter's clock, which starts at 2000-01-01 until TIME sets it. The commands it shares with the basic meters go to one.
/// </summary>
public sealed class MeterPon : LineInstrument
{
    private const string TimeFormat = "yyyyMMddHHmmss";

    private readonly string _model;
    private readonly double _power;
    private readonly double[] _adc;
    private int _wavelength = 1310;
    private bool _burst;
    private TimeSpan _clock = new DateTime(2000, 1, 1) - DateTime.Now;
    private readonly List<(DateTime Time, int Wavelength, double Power)> _history = new();
    private readonly Dictionary<int, string> _thresholdNames = new();
    private readonly SortedDictionary<(int Id, int Wavelength), string> _thresholds = new();
    private readonly Dictionary<(int Wavelength, bool Burst), double> _offsets = new();

    public MeterPon(string model, double power, double[] adc)
    {
        (_model, _power, _adc) = (model, power, adc.Length > 0 ? adc : new[] { power });
        Basic = new MeterBasic(model, power, true);
    }

    /// <summary>The meter the shared commands go to.</summary>
    public MeterBasic Basic { get; }

    public string? Handle(string cmd, string arg) => Answer(cmd, arg);

    protected override string? Answer(string cmd, string arg)
    {
        var a = arg.Split(',');
        switch (cmd)
        {
            case "*IDN?": return "STAND-IN," + _model;
            case "WAV": (_wavelength, _burst) = (int.Parse(a[0]), a[1] == "1"); return "OK";
            case "POW?":
                var key = (int.Parse(a[0]), a[1] == "1");
                var power = _power + _offsets.GetValueOrDefault(key);
                _history.Add((DateTime.Now + _clock, key.Item1, power));
                return F(power, "0.00");
            case "TIME": _clock = DateTime.ParseExact(arg, TimeFormat, CultureInfo.InvariantCulture) - DateTime.Now; return "OK";
            case "HIST:COUNT?": return _history.Count.ToString();
            case "HIST?":
                var id = int.Parse(arg);
                if (id < 1 || id > _history.Count) return Refused;
                var h = _history[id - 1];
                return $"{h.Time.ToString(TimeFormat, CultureInfo.InvariantCulture)};{h.Wavelength},{F(h.Power, "0.00")}";
            case "WIPE:HISTORY": _history.Clear(); return "OK";
            case "TH:NAME?": return _thresholdNames.GetValueOrDefault(int.Parse(arg), "TH" + arg);
            case "TH:NAME" when a.Length == 2: _thresholdNames[int.Parse(a[0])] = a[1]; return "OK";
            case "TH?": return _thresholds.GetValueOrDefault((int.Parse(a[0]), int.Parse(a[1])), Refused);
            case "TH" when a.Length == 4: _thresholds[(int.Parse(a[0]), int.Parse(a[1]))] = $"{F(D(a[2]), "0.00")},{F(D(a[3]), "0.00")}"; return "OK";
            case "TH:SET?":
                var thId = int.Parse(arg);
                return string.Join(',', _thresholds.Where(t => t.Key.Id == thId).Select(t => $"{t.Key.Wavelength},{t.Value}"));
            case "TH:SET" when a.Length % 3 == 1:
                foreach (var k in _thresholds.Keys.Where(k => k.Id == int.Parse(a[0])).ToList()) _thresholds.Remove(k);
                for (var i = 1; i < a.Length; i += 3) _thresholds[(int.Parse(a[0]), int.Parse(a[i]))] = $"{F(D(a[i + 1]), "0.00")},{F(D(a[i + 2]), "0.00")}";
                return "OK";
            case "OFFSET?": return F(_offsets.GetValueOrDefault((int.Parse(a[0]), a[1] == "1")), "0.00");
            case "OFFSET" when a.Length == 3: _offsets[(int.Parse(a[0]), a[1] == "1")] = D(a[2]); return "OK";
            case "WIPE:OFFSET": _offsets.Clear(); return "OK";
            case "ADC?": return string.Join(',', _adc.Select(v => F(v, "0.00")));
            default: return Basic.Handle(cmd, arg);
        }
    }
}

/// <summary>
/// The PON meter's frames: A5 cmd len payload sum, in bytes or as hex text lines. Each frame is turned into the
/// meter's ASCII command, and its answer back into a frame.
/// </summary>
public sealed class PonFrames : Instrument
{
    /// <summary>
    /// code → ASCII command, argument layout, reply layout.
    /// Layouts: b byte, w u16, f f32, s text, t time, T threshold set (w f f ...), ok set result, H history record, F f32 list.
    /// </summary>
    private static readonly Dictionary<byte, (string Cmd, string Args, string Reply)> Commands = new()
    {
        [0x01] = ("*IDN?", "", "s"), [0x02] = ("VER?", "", "s"), [0x03] = ("NAME", "s", "ok"), [0x04] = ("SN", "s", "ok"),
        [0x05] = ("WAV", "wb", "ok"), [0x06] = ("POW?", "wb", "f"), [0x07] = ("WIPE:HISTORY", "", "ok"),
        [0x08] = ("WIPE:LINEAR", "", "ok"), [0x09] = ("WIPE:RATIO", "", "ok"), [0x0A] = ("CAL:ENTER", "", "ok"),
        [0x0B] = ("CAL:SAVE", "", "ok"), [0x0C] = ("CAL:EXIT", "", "ok"), [0x0D] = ("ISO", "w", "ok"),
        [0x0E] = ("CAL:LEVEL", "b", "ok"), [0x0F] = ("CAL:LINEAR", "bf", "ok"), [0x10] = ("RATIO", "f", "ok"),
        [0x11] = ("VFL", "bb", "ok"), [0x12] = ("VFL:POWER", "f", "ok"), [0x13] = ("TIME", "t", "ok"), [0x14] = ("BT:NAME", "s", "ok"),
        [0x20] = ("HIST:COUNT?", "", "w"), [0x21] = ("HIST?", "w", "H"), [0x22] = ("TH:SET?", "b", "T"), [0x23] = ("TH:SET", "bT", "ok"),
        [0x24] = ("TH:NAME?", "b", "s"), [0x25] = ("TH:NAME", "bs", "ok"), [0x26] = ("TH?", "bw", "ff"), [0x27] = ("TH", "bwff", "ok"),
        [0x28] = ("OFFSET?", "wb", "f"), [0x29] = ("OFFSET", "wbf", "ok"), [0x2A] = ("WIPE:OFFSET", "", "ok"), [0x30] = ("ADC?", "", "F"),
    };

    private readonly MeterPon _meter;
    private readonly bool _hexText;

    public PonFrames(MeterPon meter, bool hexText) => (_meter, _hexText) = (meter, hexText);

    public override byte[] Feed(List<byte> buffer)
    {
        var replies = new List<byte>();
        while (TakeFrame(buffer) is { } frame)
        {
            if (frame.Length < 4 || frame[0] != 0xA5 || frame.Length != frame[2] + 4 || Sum(frame[1..^1]) != frame[^1]) continue;
            if (!Commands.TryGetValue(frame[1], out var c)) continue;
            var answer = _meter.Handle(c.Cmd, Args(c.Args, frame[3..^1]));
            var reply = Frame(frame[1], c.Reply == "ok" ? new[] { (byte)(answer == "OK" ? 0 : 1) } : answer is null or "ERR" ? Array.Empty<byte>() : Payload(c.Reply, answer));
            replies.AddRange(_hexText ? Encoding.ASCII.GetBytes(Convert.ToHexString(reply) + "\r\n") : reply);
        }
        return replies.ToArray();
    }

    private byte[]? TakeFrame(List<byte> buffer)
    {
        if (_hexText)
        {
            var end = buffer.IndexOf((byte)'\n');
            if (end < 0) return null;
            var line = Encoding.ASCII.GetString(buffer.GetRange(0, end).ToArray()).Trim();
            buffer.RemoveRange(0, end + 1);
            try { return Convert.FromHexString(line); }
            catch (FormatException) { return Array.Empty<byte>(); }
        }
        while (buffer.Count > 0 && buffer[0] != 0xA5) buffer.RemoveAt(0);
        if (buffer.Count < 3 || buffer.Count < buffer[2] + 4) return null;
        var frame = buffer.GetRange(0, buffer[2] + 4).ToArray();
        buffer.RemoveRange(0, frame.Length);
        return frame;
    }

    private static string Args(string layout, byte[] p)
    {
        var args = new List<string>();
        var i = 0;
        foreach (var kind in layout)
        {
            switch (kind)
            {
                case 'b': args.Add(p[i++].ToString()); break;
                case 'w': args.Add(BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(i)).ToString()); i += 2; break;
                case 'f': args.Add(F32(p, i)); i += 4; break;
                case 's': args.Add(Encoding.ASCII.GetString(p[i..])); i = p.Length; break;
                case 't': args.Add($"{2000 + p[i]:0000}{p[i + 1]:00}{p[i + 2]:00}{p[i + 3]:00}{p[i + 4]:00}{p[i + 5]:00}"); i += 6; break;
                case 'T':
                    for (var n = p[i++]; n > 0; n--, i += 10) args.Add($"{BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(i))},{F32(p, i + 2)},{F32(p, i + 6)}");
                    break;
            }
        }
        return string.Join(',', args);
    }

    private static byte[] Payload(string layout, string answer)
    {
        var a = answer.Split(',', ';');
        switch (layout)
        {
            case "s": return Encoding.ASCII.GetBytes(answer);
            case "w": return U16(a[0]);
            case "f" or "ff": return a.SelectMany(F32).ToArray();
            case "F": return a.SelectMany(F32).Prepend((byte)a.Length).ToArray();
            case "T": return answer.Length == 0 ? new byte[1] : a.Chunk(3).SelectMany(t => U16(t[0]).Concat(F32(t[1])).Concat(F32(t[2]))).Prepend((byte)(a.Length / 3)).ToArray();
            default: // H: time;w,p
                var t = DateTime.ParseExact(a[0], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                return new[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second, (byte)((a.Length - 1) / 2) }
                    .Concat(a[1..].Chunk(2).SelectMany(r => U16(r[0]).Concat(F32(r[1])))).ToArray();
        }
    }

    private static byte[] Frame(byte cmd, byte[] payload)
    {
        var frame = new byte[] { 0xA5, cmd, (byte)payload.Length }.Concat(payload).Append((byte)0).ToArray();
        frame[^1] = Sum(frame[1..^1]);
        return frame;
    }

    private static byte Sum(byte[] bytes) => (byte)bytes.Sum(b => b);

    private static string F32(byte[] p, int i) => BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(i)).ToString("0.00####", CultureInfo.InvariantCulture);

    private static byte[] U16(string s)
    {
        var bytes = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, ushort.Parse(s));
        return bytes;
    }

    private static byte[] F32(string s)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteSingleBigEndian(bytes, float.Parse(s, CultureInfo.InvariantCulture));
        return bytes;
    }
}
