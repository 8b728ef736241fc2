using System.Text;

namespace GLibV2.Protocals;

/// <summary>
/// PON 光功率计(3G10): 与 <see cref="Prot_ProdPon_Hex"/> 相同的帧, 以十六进制文本写出, 一帧一行(行尾 \r\n).
/// 阈值组为 1490/1550/1577
/// </summary>
public class Prot_ProdPon_3G10HexString : Prot_ProdPon_Hex
{
    /// <summary>
    /// The frame is written as upper-case hex. Bytes 0x1A, 0x2B become "1A2B\r\n".
    /// </summary>
    protected override byte[] Encode(byte[] frame) => Encoding.ASCII.GetBytes(Convert.ToHexString(frame) + "\r\n");

    protected override byte[]? Decode(byte[] data)
    {
        var text = Encoding.ASCII.GetString(data);
        var end = text.IndexOf('\n');
        // Null until a whole line arrives. A line that is not valid hex throws FormatException.
        return end < 0 ? null : Convert.FromHexString(text[..end].Trim());
    }
}
