namespace GLibV2.Protocals;

/// <summary>
/// WG3019 可调光衰减器, 与 WG3020 同一指令集, 识别含 WG3019
/// </summary>
public class Prot_EnvAtt_WG3019 : Prot_EnvAtt_WG3020
{
    /// <summary>
    /// Only the model matched by Idn differs from WG3020.
    /// </summary>
    public Prot_EnvAtt_WG3019() : base("WG3019") { }
}
