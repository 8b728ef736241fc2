/*
 * Drives a serial optical attenuator whose wavelength must be one of the values in
 * Prot_EnvAtt_WG3020.WavelengthArr. Connection setup and teardown pair SerialConnParamInLock in
 * SetConnParam with SerialConnParamOutLock in Reset, and SetConnParam succeeds only if an Idn
 * exchange returns non-null. SetAttAsync snaps the wavelength to the nearest allowed value, sends
 * it, then sends the attenuation rounded to one decimal place. The class is virtual so that a
 * subclass can swap the protocol object and the attenuation command.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GLibV2.IO;
using GLibV2.Protocals;

namespace GLibV2.Device;

public class Env_Att_WG3020 : IEnv_Att, IDevice
{
    public ConnParam? Param { get; private set; }
    public IProt? IdnProt => AttProt;
    public bool CheckNotNull => Param != null;

    public Task<object?> IdnAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
        {
            return Task.FromException<object?>(new ArgumentNullException(null, nameof(CheckNotNull)));
        }

        return Connection.RunProtocalAsync(Param!, IdnProt!.Idn, token: token);
    }

    public void Reset()
    {
        if (Param != null)
        {
            Connection.SerialConnParamOutLock((SerialConnParam)Param!);
        }

        Param = null;
    }

    public async Task<bool> SetConnParam(ConnParam serialConnParam)
    {
        if (serialConnParam is SerialConnParam param)
        {
            Reset();
            Param = param;

            Connection.SerialConnParamInLock(param);

            try
            {
                if (await Connection.RunProtocalAsync(Param!, IdnProt!.Idn!) is not null)
                {
                    return true;
                }
            }
            catch
            {
            }
            Reset();
        }
        return false;
    }

    public bool TryIdn(out object? result, out Exception? ex)
    {
        result = default;
        ex = default;

        if (!CheckNotNull)
        {
            return false;
        }

        return Connection.TryRunProtocalSerialDynamic((SerialConnParam)Param!, IdnProt!.Idn, out result, out ex);
    }

    /// <summary>
    /// Protected so subclasses can read it; it holds the requested wavelength, not the snapped one.
    /// </summary>
    protected int? _currentWavelength;

    public virtual async Task<bool> SetAttAsync(int wavelength, double attValue, CancellationToken token = default, params int[] extra_args)
    {
        if (!CheckNotNull)
        {
            throw new ArgumentNullException(null, nameof(CheckNotNull));
        }

        // This step has no verifier, because snapping already limits the value to an entry of
        // WavelengthArr.
        if (!await Connection.RunProtocalGenAsync<bool>(Param!, AttProt.SetWavelength, null, token, GetCloestWavelength(wavelength)))
        {
            return false;
        }
        // Updated as soon as the wavelength command succeeds, so it changes even if the
        // attenuation command below fails.
        _currentWavelength = wavelength;

        static bool VerifyFunc(out ArgumentException? ex, object[] args)
        {
            if (args.Length == 1 && args[0] is double attValue && attValue is >= 0 and <= 90)
            {
                ex = default;
                return true;
            }

            ex = new ArgumentOutOfRangeException(nameof(args), "args[0] is attValue: from 0.00 to 90.00");
            return false;
        }

        var verifyParam = new VerifyParams(VerifyFunc);
        // Math.Round uses round-half-to-even, so 12.34 becomes 12.3 and 12.25 becomes 12.2, and
        // the 0 to 90 range check applies to the rounded value.
        return await Connection.RunProtocalGenAsync<bool>(Param!, AttProt.SetAtt, verifyParam, token, Math.Round(attValue, 1));
    }

    public virtual Task<int?> GetWavelength(CancellationToken token = default, params int[] extra_args)
    {
        return Task.FromResult(_currentWavelength);
    }

    public virtual Task<double?> GetAttValue(CancellationToken token = default, params int[] extra_args)
    {
        if (!CheckNotNull)
        {
            return Task.FromException<double?>(new ArgumentNullException(null, nameof(CheckNotNull)));
        }

        return Connection.RunProtocalGenAsync<double?>(Param!, AttProt.GetAtt, null, token);
    }

    private int GetCloestWavelength(int wavelength)
    {
        // Picks the entry with the smallest absolute difference. For example, if the array held
        // 1310 and 1550, a request of 1400 would give 1310 (90 away versus 150). OrderBy is
        // stable, so on a tie the earlier entry wins, and an empty array makes First throw.
        return Prot_EnvAtt_WG3020.WavelengthArr.OrderBy(w => Math.Abs(w - wavelength)).First();
    }

    /// <summary>
    /// Set per instance by this initializer, and subclasses replace it through the override.
    /// </summary>
    public virtual IProt_Att AttProt { get; protected set; } = new Prot_EnvAtt_WG3020();
}
