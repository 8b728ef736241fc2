// Stand-in for the instruments that GLibV2 drives: the serving loops.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InstrumentStub;

public static class Stub
{
    /// <summary>
    /// Serves one instrument on a serial port path, or on a TCP port of 127.0.0.1 when where is a number
    /// (one connection after another, the instrument's state kept across them).
    /// </summary>
    public static void Serve(Func<Instrument> create, string where)
    {
        var instrument = create();
        if (int.TryParse(where, out var port))
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                using var client = listener.AcceptTcpClient();
                Pump(instrument, client.GetStream());
            }
        }
        using var serial = new FileStream(where, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        Pump(instrument, serial);
    }

    private static void Pump(Instrument instrument, Stream stream)
    {
        var buffer = new List<byte>();
        var chunk = new byte[4096];
        while (true)
        {
            int n;
            try { n = stream.Read(chunk); }
            catch (IOException) { return; }
            if (n <= 0) return;
            buffer.AddRange(chunk[..n]);
            var reply = instrument.Feed(buffer);
            if (reply.Length > 0)
            {
                stream.Write(reply);
                stream.Flush();
            }
        }
    }
}

public abstract class Instrument
{
    public static readonly string[] Names =
    {
        "2s02", "wg3020", "wg3019", "lcusx8", "jw8402", "wg3023", "wg3034", "gpdx303s", "olp55", "aq2200",
        "basic-gen", "basic-1000", "basic-1000mini", "pon-gen", "pon-hex", "pon-3g10", "otdr",
    };

    /// <summary>
    /// levels: readings the instrument reports (power in dBm, current in A, voltage in V), in the order each one names.
    /// </summary>
    public static Instrument Create(string name, double[] levels)
    {
        double Level(int i, double fallback) => i < levels.Length ? levels[i] : fallback;
        return name.ToLowerInvariant() switch
        {
            "2s02" => new Att2S02(),
            "wg3020" => new AttWG("WG3020"),
            "wg3019" => new AttWG("WG3019"),
            "lcusx8" => new RelayLCUS(),
            "jw8402" => new Switch("JW8402", "SW", 8),
            "wg3023" => new Switch("WG3023", "CH", 8),
            "wg3034" => new Switch("WG3034", "CH", 24),
            "gpdx303s" => new PowerSupplyGPD(new[] { Level(0, 0.5), Level(2, 0.5) }, new[] { Level(1, 5), Level(3, 5) }),
            "olp55" => new MeterOLP55(Level(0, -10)),
            "aq2200" => new FrameAQ2200(Level(0, -10)),
            "basic-gen" => new MeterBasic("OPM-GEN", Level(0, -10), true),
            "basic-1000" => new MeterBasic("BASIC-1000", Level(0, -10), false),
            "basic-1000mini" => new MeterBasic("BASIC-1000MINI", Level(0, -10), false),
            "pon-gen" => new MeterPon("PON-GEN", Level(0, -10), levels.Skip(1).ToArray()),
            "pon-hex" => new PonFrames(new MeterPon("PON-2G10", Level(0, -10), levels.Skip(1).ToArray()), false),
            "otdr" => new Otdr(),
            "pon-3g10" => new PonFrames(new MeterPon("PON-3G10", Level(0, -10), levels.Skip(1).ToArray()), true),
            _ => throw new ArgumentException($"unknown instrument {name}; known: {string.Join(' ', Names)}"),
        };
    }

    /// <summary>
    /// Takes the complete requests off the front of buffer and returns the replies.
    /// </summary>
    public abstract byte[] Feed(List<byte> buffer);
}

/// <summary>
/// An instrument that takes one text line a command ("CMD arg") and answers a line or nothing.
/// </summary>
public abstract class LineInstrument : Instrument
{
    protected virtual string Eol => "\r\n";

    protected virtual string? Refused => "ERR";

    public override byte[] Feed(List<byte> buffer)
    {
        var replies = new StringBuilder();
        int end;
        while ((end = buffer.IndexOf((byte)'\n')) >= 0)
        {
            var line = Encoding.ASCII.GetString(buffer.GetRange(0, end).ToArray()).Trim();
            buffer.RemoveRange(0, end + 1);
            if (line.Length == 0) continue;
            var space = line.IndexOf(' ');
            string? reply;
            try { reply = Answer(space < 0 ? line : line[..space], space < 0 ? "" : line[(space + 1)..].Trim()); }
            catch (FormatException) { reply = Refused; }
            if (reply != null) replies.Append(reply).Append(Eol);
        }
        return Encoding.ASCII.GetBytes(replies.ToString());
    }

    /// <summary>
    /// The reply to one command, null for none.
    /// </summary>
    protected abstract string? Answer(string cmd, string arg);

    protected static double D(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    protected static string F(double v, string format) => v.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
}
