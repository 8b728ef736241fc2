/*
 * Drives a PON optical power meter over a serial connection, through a single Prot_ProdPon_Gen
 * object that serves both the client and the factory interfaces. SetConnParam must succeed first.
 * It takes the port lock, stores Param and the protocol, and confirms the link with an Idn query.
 * Reset undoes all three. Every operation then calls Check and forwards its arguments to
 * Connection.RunProtocalGenAsync. Param and PonFullProt are the shared state every call reads.
 */
using GLibV2.IO;
using GLibV2.Protocals;
using GLibV2.Utils;

namespace GLibV2.Device;
public class Prod_Opm_Pon_Gen : IProd_Opm_PonClient, IProd_Opm_PonFactroy
{
    public ConnParam? Param { get; protected set; }
    public IProt_ProdOpm_Pon? PonFullProt { get; protected set; }
    /// <summary>
    /// The client view is the same object as PonFullProt, so it becomes null whenever Reset clears
    /// the full protocol.
    /// </summary>
    public IProt_ProdOpm_PonClient? PonClientProt => PonFullProt;
    public IProt? IdnProt => PonFullProt;
    public bool CheckNotNull => (Param is not null && PonFullProt is not null);
    /// <summary>
    /// Throws ArgumentNullException before connection. Throws NotSupportedException when
    /// ProtocalEx.IsDisable reports the method as disabled for the current protocol. The key is the
    /// caller's method name from nameof, so renaming a device method changes the name that
    /// IsDisable receives.
    /// </summary>
    protected void Check(string methodName)
    {
        if (!CheckNotNull) throw new ArgumentNullException(nameof(Param), $"need excute {nameof(SetConnParam)} successfully first.");
        if (ProtocalEx.IsDisable(PonFullProt!, methodName)) throw new NotSupportedException($"{methodName} is not supported in {PonFullProt!.GetType().Name}");
    }
    /// <summary>
    /// Releases the serial lock taken in SetConnParam, and only when Param is set, so calling it
    /// twice is harmless. SetConnParam stores only SerialConnParam values, so the cast holds for
    /// anything it set.
    /// </summary>
    public void Reset()
    {
        if (Param is not null)
        {
            Connection.SerialConnParamOutLock((SerialConnParam)Param);
        }
        Param = null;
        PonFullProt = null;
    }
    /// <summary>
    /// Resets first, so any previous lock is released before the new one is taken. On an Idn reply
    /// the lock stays held and true is returned. A null reply or any exception, which the empty
    /// catch absorbs, leads to Reset, which releases the lock and clears Param and the protocol
    /// before returning false.
    /// </summary>
    public async virtual Task<bool> SetConnParam(ConnParam serialConnParam)
    {
        if (serialConnParam is SerialConnParam connParam)
        {
            Reset();
            Param = connParam;
            Connection.SerialConnParamInLock(connParam);
            try
            {
                PonFullProt = new Prot_ProdPon_Gen();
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
    /// <summary>
    /// This method is not async, so a Check failure throws straight to the caller rather than
    /// coming back as a faulted Task.
    /// </summary>
    public virtual Task<object?> IdnAsync(CancellationToken token = default)
    {
        Check(nameof(IdnAsync));
        return Connection.RunProtocalAsync(Param!, IdnProt!.Idn, null, token);
    }
    /// <summary>
    /// Does not call Check. An unconnected device returns false with null outputs, and the
    /// disabled-method check is skipped here.
    /// </summary>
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
    /// Every operation has the same shape. It calls Check, then passes Param, the protocol member,
    /// no validator, the token and its own arguments in declaration order to
    /// Connection.RunProtocalGenAsync, typed to its return value.
    /// </summary>
    public virtual Task<int?> GetHistoryCountAsync(CancellationToken token = default)
    {
        Check(nameof(GetHistoryCountAsync));
        return Connection.RunProtocalGenAsync<int?>(Param!, PonClientProt!.GetHistoryCount, null, token);
    }
    public virtual Task<PonRecord?> GetHistoryAsync(int hisId, CancellationToken token = default)
    {
        Check(nameof(GetHistoryAsync));
        return Connection.RunProtocalGenAsync<PonRecord?>(Param!, PonClientProt!.GetHistory, null, token, hisId);
    }

    /// <summary>
    /// Marked Obsolete, so callers get a compiler warning.
    /// </summary>
    [Obsolete("2G10Hex and 2G10 StringHex use")]
    public virtual Task<(int Wavelength, ThresholdRecord Record)[]?> GetThresholdSetAsync(int thId, CancellationToken token = default)
    {
        Check(nameof(GetThresholdSetAsync));
        return Connection.RunProtocalGenAsync<(int Wavelength, ThresholdRecord Record)[]?>(Param!, PonClientProt!.GetThresholdSet, null, token, thId);
    }
    /// <summary>
    /// Prod_Opm_Pon_3G10 overrides this to add an argument validator.
    /// </summary>
    [Obsolete("2G10Hex and 2G10 StringHex use")]
    public virtual Task<bool> SetThresholdSetAsync(int thId, (int Wavelength, ThresholdRecord Record)[] values, CancellationToken token = default)
    {
        Check(nameof(SetThresholdSetAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonClientProt!.SetThresholdSet, null, token, thId, values);
    }
    public virtual Task<string?> GetThresholdNameAsync(int thId, CancellationToken token = default)
    {
        Check(nameof(GetThresholdNameAsync));
        return Connection.RunProtocalGenAsync<string?>(Param!, PonClientProt!.GetThresholdName, null, token, thId);
    }
    public virtual Task<bool> SetThresholdNameAsync(int thId, string name, CancellationToken token = default)
    {
        Check(nameof(SetThresholdNameAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonClientProt!.SetThresholdName, null, token, thId, name);
    }
    public virtual Task<ThresholdRecord?> GetThresholdAsync(int thId, int wavelength, CancellationToken token = default)
    {
        Check(nameof(GetThresholdAsync));
        return Connection.RunProtocalGenAsync<ThresholdRecord?>(Param!, PonClientProt!.GetThreshold, null, token, thId, wavelength);
    }
    public virtual Task<bool> SetThresholdAsync(int thId, int wavelength, ThresholdRecord record, CancellationToken token = default)
    {
        Check(nameof(SetThresholdAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonClientProt!.SetThreshold, null, token, thId, wavelength, record);
    }
    public virtual Task<float?> GetOffsetAsync(int wavelength, bool isBrust, CancellationToken token = default)
    {
        Check(nameof(GetOffsetAsync));
        return Connection.RunProtocalGenAsync<float?>(Param!, PonClientProt!.GetOffset, null, token, wavelength, isBrust);
    }
    public virtual Task<bool> SetOffsetAsync(int wavelength, bool isBrust, float offset, CancellationToken token = default)
    {
        Check(nameof(SetOffsetAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonClientProt!.SetOffset, null, token, wavelength, isBrust, offset);
    }
    public virtual Task<bool> WipeOffsetAsync(CancellationToken token = default)
    {
        Check(nameof(WipeOffsetAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonClientProt!.WipeOffset, null, token);
    }

    /// <summary>
    /// From here on the factory operations call PonFullProt directly. The client operations above
    /// go through PonClientProt, which is the same object in this class.
    /// </summary>
    public virtual Task<(string Model, string SN)?> GetVerAsync(CancellationToken token = default)
    {
        Check(nameof(GetVerAsync));
        return Connection.RunProtocalGenAsync<(string Model, string SN)?>(Param!, PonFullProt!.GetVer, null, token);
    }
    public virtual Task<bool> SetNameAsync(string name, CancellationToken token = default)
    {
        Check(nameof(SetNameAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetName, null, token, name);
    }
    public virtual Task<bool> SetSnAsync(string sn, CancellationToken token = default)
    {
        Check(nameof(SetSnAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetSn, null, token, sn);
    }
    public virtual Task<bool> SetWavelengthAsync(int wavelength, bool isBrust, CancellationToken token = default)
    {
        Check(nameof(SetWavelengthAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetWavelength, null, token, wavelength, isBrust);
    }
    public virtual Task<bool> WipeHistoryAsync(CancellationToken token = default)
    {
        Check(nameof(WipeHistoryAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.WipeHistory, null, token);
    }
    public virtual Task<bool> WipeLinearAsync(CancellationToken token = default)
    {
        Check(nameof(WipeLinearAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.WipeLinear, null, token);
    }
    public virtual Task<bool> WipeRatioAsync(CancellationToken token = default)
    {
        Check(nameof(WipeRatioAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.WipeRatio, null, token);
    }
    public virtual Task<bool> EnterCalModeAsync(CancellationToken token = default)
    {
        Check(nameof(EnterCalModeAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.EnterCalMode, null, token);
    }
    public virtual Task<bool> SaveCalAsync(CancellationToken token = default)
    {
        Check(nameof(SaveCalAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SaveCal, null, token);
    }
    public virtual Task<bool> ExitCalModeAsync(CancellationToken token = default)
    {
        Check(nameof(ExitCalModeAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.ExitCalMode, null, token);
    }
    public virtual Task<bool> SetIsoAsync(int wavelength, CancellationToken token = default)
    {
        Check(nameof(SetIsoAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetIso, null, token, wavelength);
    }
    public virtual Task<bool> SetLevelAsync(int level, CancellationToken token = default)
    {
        Check(nameof(SetLevelAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetLevel, null, token, level);
    }
    public virtual Task<bool> SetLinearAsync(int point_1or2, float power, CancellationToken token = default)
    {
        Check(nameof(SetLinearAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetLinear, null, token, point_1or2, power);
    }
    public virtual Task<bool> SetRatioAsync(float power, CancellationToken token = default)
    {
        Check(nameof(SetRatioAsync));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetRatio, null, token, power);
    }
    /// <summary>
    /// Unlike its neighbours, this is not virtual, so subclasses cannot override it. The same holds
    /// for SetVflPower.
    /// </summary>
    public Task<bool> TurnVfl(bool isOpen, int freq, CancellationToken token = default)
    {
        Check(nameof(TurnVfl));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.TurnVfl, null, token, isOpen, freq);
    }
    public Task<bool> SetVflPower(float value, CancellationToken token = default)
    {
        Check(nameof(SetVflPower));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetVflPower, null, token, value);
    }
    public virtual Task<float?> GetPowerAsync(int wavelength, bool isBrust, CancellationToken token = default)
    {
        Check(nameof(GetPowerAsync));
        return Connection.RunProtocalGenAsync<float?>(Param!, PonFullProt!.GetPower, null, token, wavelength, isBrust);
    }
    public virtual Task<bool> SetTime(CancellationToken token = default)
    {
        Check(nameof(SetTime));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetTime, null, token);
    }
    public virtual Task<bool> SetBTName(string name, CancellationToken token = default)
    {
        Check(nameof(SetBTName));
        return Connection.RunProtocalGenAsync<bool>(Param!, PonFullProt!.SetBTName, null, token, name);
    }
}
