/*
 * Drives an optical attenuator reached through a serial connection, with the command set supplied
 * by the Prot_EnvAtt_2S02 protocol object. SetConnParam must succeed first: it stores the
 * parameter, calls SerialConnParamInLock on it and checks the device with an Idn exchange, and
 * Reset undoes this by calling SerialConnParamOutLock and clearing Param. The other calls fail or
 * throw while Param is null. The wavelength and attenuation last accepted by SetAttAsync are kept
 * in fields and returned by the getters without asking the device.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GLibV2.IO;
using GLibV2.Protocals;

namespace GLibV2.Device;

public sealed class Env_Att_2S02 : IEnv_Att, IDevice
{
    public ConnParam? Param { get; private set; }
    public IProt? IdnProt => AttProt;

    /// <summary>
    /// Each read builds a new protocol object, so no state carries over between calls that go
    /// through AttProt or IdnProt.
    /// </summary>
    public IProt_Att AttProt => new Prot_EnvAtt_2S02();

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
            // Resetting first calls SerialConnParamOutLock on any previous parameter before the
            // new one gets SerialConnParamInLock, so InLock and OutLock calls stay paired.
            Reset();
            Param = param;

            Connection.SerialConnParamInLock(param);

            try
            {
                // A null Idn result or any exception falls through to the Reset below, which
                // clears Param again so CheckNotNull stays false after a failed connect.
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
        // Reached directly when the parameter is not a SerialConnParam, and then the current
        // connection is left as it was.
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

    private int? _currentWavelength;
    private double? _currentAttValue;
    public Task<bool> SetAttAsync(int wavelength, double attValue, CancellationToken token = default, params int[] extra_args)
    {
        if (!CheckNotNull)
        {
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));
        }

        static bool VerifyFunc(out ArgumentException? ex, object[] args)
        {
            // Expects the two values in the order they are passed below: an int wavelength from
            // 700 to 1700 and a double attenuation from 0 to 60, so 1550 with 10.5 passes and 1550
            // with 61.0 fails.
            if (args.Length == 2 && args[0] is int wave && wave is <= 1700 and >= 700 && args[1] is double attValue && attValue is >= 0 and <= 60)
            {
                ex = default;
                return true;
            }

            ex = new ArgumentOutOfRangeException(nameof(args), "args[0] is wave: from 700 to 1700, args[1] is attValue: from 0.00 to 60.00");
            return false;
        }

        var verifyParam = new VerifyParams(VerifyFunc);
        var taskResult = Connection.RunProtocalGenAsync<bool>(Param!, AttProt.SetAtt, verifyParam, token, wavelength, attValue);

        // The cached values change only when the device call returns true; if that task faulted,
        // GetResult rethrows inside the continuation, so the returned task faults as well.
        return taskResult.ContinueWith((t) =>
        {
            if (t.GetAwaiter().GetResult())
            {
                _currentWavelength = wavelength;
                _currentAttValue = attValue;
            }
            return t.Result;
        });
    }

    /// <summary>
    /// Returns the cached value, null until a SetAttAsync call has succeeded.
    /// </summary>
    public Task<int?> GetWavelength(CancellationToken token = default, params int[] extra_args)
    {
        return Task.FromResult(_currentWavelength);
    }

    public Task<double?> GetAttValue(CancellationToken token = default, params int[] extra_args)
    {
        return Task.FromResult(_currentAttValue);
    }
}
