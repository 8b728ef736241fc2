// Stand-ins for the environment instruments: attenuators, relay board, optical switches, power supply, reference meter.
using System.Text;

namespace InstrumentStub;

/// <summary>2S02 attenuator: ATT wave,att.</summary>
public sealed class Att2S02 : LineInstrument
{
    public int Wavelength { get; private set; }

    public double Att { get; private set; }

    protected override string? Answer(string cmd, string arg)
    {
        switch (cmd)
        {
            case "*IDN?": return "STAND-IN,2S02";
            case "ATT":
                var p = arg.Split(',');
                var (wave, att) = (int.Parse(p[0]), D(p[1]));
                if (att is < 0 or > 60) return Refused;
                (Wavelength, Att) = (wave, att);
                return "OK";
            default: return Refused;
        }
    }
}

/// <summary>WG3020 / WG3019 attenuator: WAV, ATT, ATT?.</summary>
public sealed class AttWG : LineInstrument
{
    private readonly string _model;
    private double _att;

    public AttWG(string model) => _model = model;

    public int Wavelength { get; private set; } = 1310;

    protected override string? Answer(string cmd, string arg)
    {
        switch (cmd)
        {
            case "*IDN?": return "STAND-IN," + _model;
            case "WAV": Wavelength = int.Parse(arg); return "OK";
            case "ATT":
                var att = D(arg);
                if (att is < 0 or > 90) return Refused;
                _att = att;
                return "OK";
            case "ATT?": return F(_att, "0.0");
            default: return Refused;
        }
    }
}

/// <summary>Optical switch: SW n / CH n, and its query.</summary>
public sealed class Switch : LineInstrument
{
    private readonly string _model, _cmd;
    private readonly int _max;
    private int _channel;

    public Switch(string model, string cmd, int max) => (_model, _cmd, _max) = (model, cmd, max);

    public int Sets { get; private set; }

    protected override string? Answer(string cmd, string arg)
    {
        if (cmd == "*IDN?") return "STAND-IN," + _model;
        if (cmd == _cmd + "?") return _channel.ToString();
        if (cmd != _cmd) return Refused;
        var channel = int.Parse(arg);
        if (channel < 0 || channel > _max) return Refused;
        _channel = channel;
        Sets++;
        return "OK";
    }
}

/// <summary>LCUS 8-channel relay board: A0 ch 01/00 sum switches a relay (no answer); FF answers the states.</summary>
public sealed class RelayLCUS : Instrument
{
    private readonly bool[] _on = new bool[8];

    public override byte[] Feed(List<byte> buffer)
    {
        var replies = new StringBuilder();
        while (buffer.Count > 0)
        {
            if (buffer[0] == 0xFF)
            {
                buffer.RemoveAt(0);
                for (var i = 0; i < _on.Length; i++) replies.Append($"CH{i + 1}:{(_on[i] ? "ON" : "OFF")}\r\n");
            }
            else if (buffer[0] == 0xA0)
            {
                if (buffer.Count < 4) break;
                var (ch, state, sum) = (buffer[1], buffer[2], buffer[3]);
                buffer.RemoveRange(0, 4);
                if (ch is >= 1 and <= 8 && state <= 1 && (byte)(0xA0 + ch + state) == sum) _on[ch - 1] = state == 1;
            }
            else buffer.RemoveAt(0);
        }
        return Encoding.ASCII.GetBytes(replies.ToString());
    }
}

/// <summary>GW Instek GPD-X303S: *IDN?, REMOTE, LOCAL, IOUTn?, VOUTn? (the levels of channel n); an error message for what it doesn't take.</summary>
public sealed class PowerSupplyGPD : LineInstrument
{
    private readonly double[] _current, _volt;

    public PowerSupplyGPD(double[] current, double[] volt) => (_current, _volt) = (current, volt);

    public bool Remote { get; private set; }

    protected override string Eol => "\n";

    protected override string Refused => "Undefined header";

    protected override string? Answer(string cmd, string arg)
    {
        switch (cmd)
        {
            case "*IDN?": return "GW INSTEK,GPD-3303S,SN:STANDIN,V1.00";
            case "REMOTE": Remote = true; return null;
            case "LOCAL": Remote = false; return null;
            case "IOUT1?" or "IOUT2?": return F(_current[cmd[4] - '1'], "0.000") + "A";
            case "VOUT1?" or "VOUT2?": return F(_volt[cmd[4] - '1'], "0.000") + "V";
            default: return Refused;
        }
    }
}

/// <summary>OLP-55 power meter: WAV (780-1650 nm), WAV?, MODE ABS, POW?.</summary>
public sealed class MeterOLP55 : LineInstrument
{
    private readonly double _power;
    private int _wavelength = 1310;
    private string _mode = "REL";

    public MeterOLP55(double power) => _power = power;

    protected override string? Answer(string cmd, string arg)
    {
        switch (cmd)
        {
            case "*IDN?": return "VIAVI,OLP-55,STAND-IN";
            case "WAV" when int.Parse(arg) is >= 780 and <= 1650: _wavelength = int.Parse(arg); return "OK";
            case "WAV?": return _wavelength.ToString();
            case "MODE" when arg is "ABS" or "REL": _mode = arg; return "OK";
            case "POW?": return _mode == "ABS" ? F(_power, "0.00") : Refused;
            default: return Refused;
        }
    }
}

/// <summary>
/// Yokogawa AQ2200 frame (SCPI): attenuator modules by slot (:INPut), sensor modules by slot and channel
/// (:SENSe, :INITiate, :FETCh), wavelengths from 1200 to 1700 nm. A command it doesn't take gets no answer and
/// leaves an error in the queue that :SYSTem:ERRor? reads, also after a setting on the same line (SET;:SYSTem:ERRor?).
/// </summary>
public sealed class FrameAQ2200 : LineInstrument
{
    private readonly double _power;
    private readonly Dictionary<string, string> _settings = new();
    private readonly Queue<string> _errors = new();

    public FrameAQ2200(double power) => _power = power;

    /// <summary>What the commands set, by module place and item (ATT3/:WAVELENGTH, SENSOR2/1:CONTINUOUS).</summary>
    public IReadOnlyDictionary<string, string> Settings => _settings;

    protected override string Eol => "\n";

    protected override string? Refused => null;

    protected override string? Answer(string cmd, string arg)
    {
        if (cmd == "*IDN?") return "YOKOGAWA,AQ2211,STANDIN,1.00";
        // The error query is matched here only in its long form, whereas SCPI instruments also
        // take :SYST:ERR? and any mix of case.
        if (cmd.ToUpperInvariant() == ":SYSTEM:ERROR?") return _errors.TryDequeue(out var error) ? error : "0,\"No error\"";
        if (arg.IndexOf(';') is var semi and >= 0)
        {
            Answer(cmd, arg[..semi]);
            var next = arg[(semi + 1)..].Split(' ', 2);
            return Answer(next[0], next.Length > 1 ? next[1] : "");
        }
        // Only the long headers match, and *IDN? above only in capitals, so this stub refuses
        // short forms such as :SENS1:CHAN1:POW? with error -113, unlike SCPI instruments, which
        // accept short and long forms in any case.
        var m = System.Text.RegularExpressions.Regex.Match(cmd.ToUpperInvariant(),
            @"^:(INPUT|SENSE|INITIATE|FETCH)(\d+)(?::CHANNEL(\d+))?:(ATTENUATION|WAVELENGTH|POWER:WAVELENGTH|CONTINUOUS|POWER)(\?)?$");
        if (!m.Success) return Error("-113,\"Undefined header\"");
        var (head, place, item) = (m.Groups[1].Value, m.Groups[2].Value + "/" + m.Groups[3].Value, m.Groups[4].Value);
        var key = $"{(head == "INPUT" ? "ATT" : "SENSOR")}{place}:{item}";
        if (!m.Groups[5].Success)
        {
            if (head is not ("INPUT" or "SENSE" or "INITIATE") || arg.Length == 0) return Error("-113,\"Undefined header\"");
            if (item.EndsWith("WAVELENGTH") && D(arg.ToUpperInvariant().Replace("NM", "")) is < 1200 or > 1700) return Error("-222,\"Data out of range\"");
            _settings[key] = item switch
            {
                "ATTENUATION" => F(D(arg), "0.000"),
                "CONTINUOUS" => arg is "ON" or "1" ? "1" : "0",
                _ => F(D(arg.ToUpperInvariant().Replace("NM", "")) * 1e-9, "0.00000000E+000"),
            };
            return null;
        }
        if (head == "FETCH")
        {
            return _settings.GetValueOrDefault($"SENSOR{place}:CONTINUOUS") == "1" ? F(_power, "+0.00000E+000;-0.00000E+000") : "+9.91000E+037";
        }
        var value = _settings.GetValueOrDefault(key, item == "CONTINUOUS" ? "0" : "0.0");
        return item == "ATTENUATION" ? F(D(value), "+0.00000E+000;-0.00000E+000") : value;
    }

    private string? Error(string error)
    {
        _errors.Enqueue(error);
        return null;
    }
}
