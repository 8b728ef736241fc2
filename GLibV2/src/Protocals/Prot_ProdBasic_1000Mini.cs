namespace GLibV2.Protocals;

/// <summary>
/// Basic-1000mini 单机光功率计, 与 Basic-1000 同一指令集, 识别含 BASIC-1000MINI
/// </summary>
public class Prot_ProdBasic_1000Mini : Prot_ProdBasic_1000
{
    /// <summary>
    /// Only the model that Idn must find differs.
    /// </summary>
    public Prot_ProdBasic_1000Mini() : base("BASIC-1000MINI") { }
}
