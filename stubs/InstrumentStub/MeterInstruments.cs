// Stand-ins for the maker's basic optical power meters (Gen, 1000, 1000mini): see Prot_ProdBasic_Gen and Prot_ProdBasic_1000.
namespace InstrumentStub;

/// <summary>
/// A basic power meter. The reading is the level given, plus the ratio of the wavelength while in ratio mode;
/// every reading is kept in the history. The 1000 family (full = false) takes only *IDN?, WAV, WAV?, POW?,
/// RATIO, RATIO:EXIT and WIPE:RATIO.
/// </summary>
public sealed class MeterBasic : LineInstrument
{
    private static readonly string[] Basic1000 = { "*IDN?", "WAV", "WAV?", "POW?", "RATIO", "RATIO:EXIT", "WIPE:RATIO" };

    private readonly string _model;
    private readonly double _power;
    private readonly bool _full;
    private string _name, _sn = "SN0001";
    private int _wavelength = 1310, _level, _vflFreq;
    private bool _ratioMode, _calMode;
    private readonly Dictionary<int, double> _ratio = new();
    private readonly Dictionary<(int Level, int Point), double> _linear = new();
    private readonly List<(int Wavelength, double Power)> _history = new();
    private readonly SortedSet<int> _extra = new();

    public MeterBasic(string model, double power, bool full) => (_model, _name, _power, _full) = (model, model, power, full);

    public string BTName { get; private set; } = "";

    public int? Iso { get; private set; }

    public bool VflOn { get; private set; }

    public double VflPower { get; private set; }

    public double VflCal { get; private set; }

    /// <summary>The linear calibration points saved by CAL:SAVE.</summary>
    public Dictionary<(int Level, int Point), double> SavedLinear { get; } = new();

    public string? Handle(string cmd, string arg) => Answer(cmd, arg);

    protected override string? Answer(string cmd, string arg)
    {
        if (!_full && !Basic1000.Contains(cmd)) return Refused;
        switch (cmd)
        {
            case "*IDN?": return $"STAND-IN,{_model},{_sn}";
            case "VER?": return $"{_name},{_sn}";
            case "NAME" when arg.Length > 0: _name = arg; return "OK";
            case "SN" when arg.Length > 0: _sn = arg; return "OK";
            case "WAV": _wavelength = int.Parse(arg); return "OK";
            case "WAV?": return _wavelength.ToString();
            case "POW?":
                var power = _power + (_ratioMode ? _ratio.GetValueOrDefault(_wavelength) : 0);
                _history.Add((_wavelength, power));
                return F(power, "0.00");
            case "RATIO": _ratio[_wavelength] = D(arg); _ratioMode = true; return "OK";
            case "RATIO:EXIT": _ratioMode = false; return "OK";
            case "WIPE:RATIO": _ratio.Clear(); return "OK";
            case "WIPE:LINEAR": _linear.Clear(); SavedLinear.Clear(); return "OK";
            case "WIPE:HISTORY": _history.Clear(); return "OK";
            case "CAL:ENTER": _calMode = true; _linear.Clear(); return "OK";
            case "CAL:LEVEL" when _calMode: _level = int.Parse(arg); return "OK";
            case "CAL:LINEAR" when _calMode:
                var p = arg.Split(',');
                var point = int.Parse(p[0]);
                if (point is < 1 or > 2) return Refused;
                _linear[(_level, point)] = D(p[1]);
                return "OK";
            case "CAL:SAVE" when _calMode:
                foreach (var (key, value) in _linear) SavedLinear[key] = value;
                return "OK";
            case "CAL:EXIT" when _calMode: _calMode = false; return "OK";
            case "ISO" when arg is "1490" or "1550": Iso = int.Parse(arg); return "OK";
            case "HIST:COUNT?": return _history.Count.ToString();
            case "HIST?":
                var id = int.Parse(arg);
                return id >= 1 && id <= _history.Count ? $"{_history[id - 1].Wavelength},{F(_history[id - 1].Power, "0.00")}" : Refused;
            case "VFL":
                var v = arg.Split(',');
                (VflOn, _vflFreq) = (v[0] == "1", int.Parse(v[1]));
                return "OK";
            case "VFL:POWER" when VflOn: VflPower = D(arg); return "OK";
            case "VFL:CAL" when VflOn: VflCal = D(arg); return "OK";
            case "BT:NAME" when arg.Length > 0: BTName = arg; return "OK";
            case "EXWAV:ADD": return _extra.Add(int.Parse(arg)) ? "OK" : Refused;
            case "EXWAV:DEL": return _extra.Remove(int.Parse(arg)) ? "OK" : Refused;
            case "EXWAV?": return string.Join(',', _extra);
            default: return Refused;
        }
    }
}

/// <summary>
/// The OTDR: OTDR:START clears the parameters, the OTDR:* settings keep them, and OTDR:TEST answers DONE once the
/// averaging time has passed, or ERR at once while a parameter is unset.
/// </summary>
public sealed class Otdr : LineInstrument
{
    private static readonly string[] Needed = { "OTDR:WAV", "OTDR:PULSE", "OTDR:RANGE", "OTDR:AVG", "OTDR:RES" };

    private readonly Dictionary<string, string> _parameters = new();
    private bool _started;

    public IReadOnlyDictionary<string, string> Parameters => _parameters;

    protected override string? Answer(string cmd, string arg)
    {
        switch (cmd)
        {
            case "*IDN?": return "STAND-IN,OTDR-1000MINI";
            case "OTDR:START": _parameters.Clear(); _started = true; return "OK";
            case "OTDR:WAV" or "OTDR:PULSE" or "OTDR:RANGE" when _started && int.Parse(arg) > 0:
            case "OTDR:AVG" when _started && int.Parse(arg) is >= 1 and <= 180:
            case "OTDR:RES" when _started && arg is "DEFAULT" or "HIGH" or "LOW":
                _parameters[cmd] = arg;
                return "OK";
            case "OTDR:TEST":
                if (!Needed.All(_parameters.ContainsKey)) return Refused;
                Thread.Sleep(TimeSpan.FromSeconds(int.Parse(_parameters["OTDR:AVG"])));
                return "DONE";
            default: return Refused;
        }
    }
}
