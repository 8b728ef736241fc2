namespace GLibV2.Protocals;

/// <summary>
/// WG3034 光开关(0-24 通道), 与 WG3023 同一指令集, 识别含 WG3034
/// </summary>
public class Prot_EnvOs_WG3034 : Prot_EnvOs_WG3023
{
    /// <summary>
    /// Only the identity string differs from WG3023.
    /// </summary>
    public Prot_EnvOs_WG3034() : base("WG3034") { }
}
