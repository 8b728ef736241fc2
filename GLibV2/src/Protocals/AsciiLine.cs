/*
 * Builds Protocal objects for devices that talk in text lines. Order turns a build function into
 * an order generator that runs the optional verifier first and reports any build exception as a
 * failure. Reply parses the trimmed text before the first newline. Ask, Send, Set and Idn combine
 * these with one shared 2-second timeout. The binary PON protocol reuses Order and Idn, so these
 * two helpers work on bytes and do not assume text.
 */
using System.Globalization;
using System.Text;

namespace GLibV2.Protocals;

/// <summary>
/// 协议的公共部分: 验证参数并生成指令, 解析一行文本应答, 设备识别
/// </summary>
internal static class AsciiLine
{
    /// <summary>
    /// Shared by every protocol built here and by the binary PON protocol.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// 验证参数后由参数生成指令; 参数不合要求时 build 抛出异常
    /// </summary>
    public static TryGenerateOrderDynamic Order(Func<object[], byte[]> build)
    {
        return (out byte[]? order, out Exception? ex, VerifyParams? vp, object[] args) =>
        {
            order = null;
            // A verifier that rejects the arguments without giving an exception still produces an
            // ArgumentException, so this failure path carries a reason.
            if (vp != null && !vp(out var vex, args))
            {
                ex = vex ?? new ArgumentException(null, nameof(args));
                return false;
            }
            try
            {
                // Any exception thrown by build is returned through ex instead of escaping. This
                // includes argument checks done inside build.
                order = build(args);
                ex = null;
                return true;
            }
            catch (Exception e)
            {
                ex = e;
                return false;
            }
        };
    }

    /// <summary>
    /// 验证参数后由参数生成一行指令
    /// </summary>
    public static TryGenerateOrderDynamic Order(Func<object[], string> build, string eol = "\r\n")
    {
        return Order(args => Encoding.ASCII.GetBytes(build(args) + eol));
    }

    /// <summary>
    /// 收到一行应答后解析
    /// </summary>
    public static TryAnalysisGen<T> Reply<T>(string name, Func<string, T?> parse)
    {
        return (byte[] data, out T? result, out AnalysisException? ex) =>
        {
            result = default;
            ex = null;
            var text = Encoding.ASCII.GetString(data);
            var end = text.IndexOf('\n');
            // With no newline yet, the line is incomplete and the result is false with a null ex.
            // A parse error, by contrast, sets ex.
            if (end < 0)
            {
                return false;
            }
            try
            {
                // Only the text before the first newline is parsed. For "OK\r\n" the trimmed line
                // is "OK".
                result = parse(text[..end].Trim());
                return true;
            }
            catch (Exception e)
            {
                ex = new AnalysisException(text, e, name);
                return false;
            }
        };
    }

    /// <summary>
    /// 发送并等待一行应答
    /// </summary>
    public static Protocal<T> Ask<T>(string name, Func<object[], string> build, Func<string, T?> parse, string eol = "\r\n")
    {
        return new Protocal<T>(name, Order(build, eol), Reply(name, parse), Timeout);
    }

    /// <summary>
    /// 只发送一行指令(设备不应答)
    /// </summary>
    public static Protocal<bool> Send(string name, Func<object[], string> build, string eol = "\r\n")
    {
        return new Protocal<bool>(name, Order(build, eol), Timeout);
    }

    /// <summary>
    /// 设置指令, 设备应答 OK 为成功
    /// </summary>
    public static Protocal<bool> Set(string name, Func<object[], string> build)
    {
        // Any reply other than exactly OK, such as ERR, gives false rather than an error.
        return Ask(name, build, l => l == "OK");
    }

    /// <summary>
    /// 设备识别, 应答含 model 时返回应答, 否则为 null
    /// </summary>
    public static Protocal Idn(string model = "", string cmd = "*IDN?", string eol = "\r\n")
    {
        // A reply line that does not contain model parses to null. The reply still counts as done,
        // just with a null result.
        return Idn(Order(_ => cmd, eol), Reply<string>("Idn", l => l.Contains(model) ? l : null));
    }

    /// <summary>
    /// 设备识别, 返回解析出的应答
    /// </summary>
    public static Protocal Idn<T>(TryGenerateOrderDynamic order, TryAnalysisGen<T> reply)
    {
        // Adapts the typed reply to the object-typed form IdnProtocal takes, passing through the
        // done flag and the exception.
        return new IdnProtocal(order, (byte[] data, out object? result, out AnalysisException? ex) =>
        {
            var done = reply(data, out var r, out ex);
            result = r;
            return done;
        }, Timeout);
    }

    public static double ParseDouble(string s, string unit = "")
    {
        // The unit is stripped only when it is given and the text ends with it. ("0.512A", "A")
        // parses to 0.512. Invariant culture makes the dot the decimal point.
        return double.Parse(unit.Length > 0 && s.EndsWith(unit) ? s[..^unit.Length] : s, Inv);
    }
}
