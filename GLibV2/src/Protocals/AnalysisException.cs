/*
 * Exception that carries a Name alongside its message; the byte-array constructor makes the
 * message the data as comma-separated hex pairs.
 */
using System.Runtime.Serialization;

namespace GLibV2.Protocals;

public class AnalysisException : Exception
{
    public string Name;

    public AnalysisException(string name)
    {
        Name = name;
    }

    /// <summary>
    /// BitConverter gives "0A-FF" for bytes 0x0A, 0xFF; replacing the dashes yields the message
    /// "0A,FF".
    /// </summary>
    public AnalysisException(byte[] data, string name) : base(BitConverter.ToString(data).Replace("-", ","))
    {
        Name = name;
    }

    public AnalysisException(string message, string name) : base(message)
    {
        Name = name;
    }

    public AnalysisException(string? message, Exception? innerException, string name) : base(message, innerException)
    {
        Name = name;
    }

    protected AnalysisException(SerializationInfo info, StreamingContext context, string name) : base(info, context)
    {
        Name = name;
    }
}
