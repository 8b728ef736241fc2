/*
 * Device wrapper for Prot_ProdPon_Hex that implements only IDevice. It offers identity queries
 * plus one extra calibration read, reached through a cast view of the same protocol object.
 * Connection uses the same sequence as Prod_Opm_Pon_Gen: reset, lock, identify, and release on
 * failure.
 */
using GLibV2.Utils;
using GLibV2.IO;
using GLibV2.Protocals;
namespace GLibV2.Device;
public class Prod_Opm_Pon_Hex : IDevice
{
    public ConnParam? Param { get; protected set; }
    public IProt_ProdOpm_Pon? PonFullProt { get; protected set; }
    /// <summary>
    /// An explicit cast of PonFullProt. It is null when the protocol is null, and it throws
    /// InvalidCastException if the protocol object does not implement IProt_ProdCalEx.
    /// </summary>
    public IProt_ProdCalEx? PonCalExProt => (IProt_ProdCalEx?)PonFullProt;
    public IProt? IdnProt => PonFullProt;
    public bool CheckNotNull => (Param is not null && PonFullProt is not null);
    protected void Check(string methodName)
    {
        if (!CheckNotNull) throw new ArgumentNullException(nameof(Param), $"need excute {nameof(SetConnParam)} successfully first.");
        if (ProtocalEx.IsDisable(PonFullProt!, methodName)) throw new NotSupportedException($"{methodName} is not supported in {PonFullProt!.GetType().Name}");
    }
    public void Reset()
    {
        if (Param is not null)
        {
            Connection.SerialConnParamOutLock((SerialConnParam)Param);
        }
        Param = null;
        PonFullProt = null;
    }
    public async virtual Task<bool> SetConnParam(ConnParam serialConnParam)
    {
        if (serialConnParam is SerialConnParam connParam)
        {
            Reset();
            Param = connParam;
            Connection.SerialConnParamInLock(connParam);
            try
            {
                PonFullProt = new Prot_ProdPon_Hex();
                if (await Connection.RunProtocalAsync(Param, PonFullProt.Idn) is not null)
                {
                    return true;
                }
            }
            catch { }
            Reset();
        }
        return false;
    }
    public virtual Task<object?> IdnAsync(CancellationToken token = default)
    {
        Check(nameof(IdnAsync));
        return Connection.RunProtocalAsync(Param!, IdnProt!.Idn, null, token);
    }
    public virtual bool TryIdn(out object? result, out Exception? ex)
    {
        result = default;
        ex = null;
        if (!CheckNotNull)
        {
            return false;
        }
        return Connection.TryRunProtocalSerialDynamic((SerialConnParam)Param!, IdnProt!.Idn, null, out result, out ex);
    }
    /// <summary>
    /// Check runs first, so an unconnected device throws before the cast view is read.
    /// </summary>
    public Task<float[]?> GetAllPower_Adc_ChannelAsync(CancellationToken token = default)
    {
        Check(nameof(GetAllPower_Adc_ChannelAsync));
        return Connection.RunProtocalGenAsync<float[]?>(Param!, PonCalExProt!.GetAllPower_Adc_Channel, null, token);
    }
}
