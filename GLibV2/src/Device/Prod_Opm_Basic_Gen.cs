/*
 * Talks to a serial-attached device through a set of protocol commands, offering calls to identify
 * it, read and set wavelength and power, run calibration, read stored history records and control
 * a VFL output. SetConnParam must succeed first: it locks a SerialConnParam, probes the device
 * with the Idn command, and keeps the parameter only if a reply comes back. Every other call
 * checks that Param is set, then passes Param, one command from FullProt, an optional
 * argument-check delegate and the arguments to Connection. Composite calls chain several commands,
 * stop at the first false reply, and pause between steps.
 */
using GLibV2.IO;
using GLibV2.Protocals;

namespace GLibV2.Device;

public class Prod_Opm_Basic_Gen : IProd_Opm_BasicFactroy
{

    #region IDevice
    /// <summary>
    /// Holds the connection for every command, and is non-null only while this instance holds the
    /// serial lock taken in SetConnParam; it is cleared by Reset.
    /// </summary>
    public ConnParam Param { get; protected set; }

    /// <summary>
    /// The connection probe uses the same protocol object as every other call, so SetConnParam
    /// identifies the device with FullProt.Idn.
    /// </summary>
    public IProt IdnProt => FullProt;

    public bool CheckNotNull => Param != null;

    /// <summary>
    /// Releases the serial lock before clearing Param so the port can be claimed again. The cast
    /// assumes Param is a SerialConnParam, which is the only type SetConnParam stores.
    /// </summary>
    public void Reset()
    {
        if (Param != null)
            Connection.SerialConnParamOutLock((SerialConnParam)Param);
        Param = null;
    }

    /// <summary>
    /// Any other ConnParam type returns false and leaves the current Param and its lock untouched.
    /// </summary>
    public async Task<bool> SetConnParam(ConnParam serialConnParam)
    {
        if (serialConnParam is SerialConnParam s)
        {
            // The lock on any previous connection is released first, so switching ports never
            // leaves the old one locked.
            Reset();
            Param = s;
            Connection.SerialConnParamInLock(s);

            try
            {
                // A non-null Idn reply counts as a working device, and the method returns with the
                // lock still held and Param set.
                if (await Connection.RunProtocalAsync(Param, IdnProt.Idn) != null)
                {
                    return true;
                }
            }
            catch { }

            // Reached when Idn returns null or throws; the lock is released and Param cleared so a
            // failed probe leaves nothing connected.
            Reset();
        }

        return false;
    }
    #endregion

    #region IProd_Opm_Basic
    /// <summary>
    /// Created once per instance and shared by all calls, including the identity probe.
    /// </summary>
    public IProt_ProdOpm_Basic FullProt { get; } = new Prot_ProdBasic_Gen();

    #region Idn
    public Task<object> IdnAsync(CancellationToken token = default)
    {
        // The guard returns a faulted task rather than throwing, so the error only appears when
        // the task is awaited.
        if (!CheckNotNull)
            return Task.FromException<object>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalAsync(Param, FullProt.Idn, null, token);
    }

    /// <summary>
    /// Blocking variant of IdnAsync. With no connection it returns false with both outs null, so
    /// the caller gets no exception to tell that case apart from a device failure.
    /// </summary>
    public bool TryIdn(out object? result, out Exception? ex)
    {
        result = null;
        ex = null;

        if (!CheckNotNull)
        {
            return false;
        }


        // Uses the synchronous serial runner, which needs the concrete SerialConnParam type, so
        // Param is cast.
        return Connection.TryRunProtocalSerialDynamic((SerialConnParam)Param, FullProt.Idn, null, out result, out ex);
    }
    #endregion

    #region GetVer
    public Task<(string, string)?> GetVerAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<(string, string)?>(new ArgumentNullException(null, nameof(CheckNotNull)));

        // The reply is a pair of strings, or null when the command yields nothing.
        return Connection.RunProtocalGenAsync<(string, string)?>(Param, FullProt.GetVer, null, token);
    }
    #endregion

    #region SetMeterNameAsync
    public Task<bool> SetNameAsync(string name, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetName, null, token, name);
    }
    #endregion

    #region SetMeterSnAsync
    public Task<bool> SetSnAsync(string sn, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetSn, null, token, sn);
    }
    #endregion

    #region GetWavelengthAsync
    public Task<int?> GetWavelengthAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<int?>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<int?>(Param, FullProt.GetWavelength, null, token);
    }
    #endregion

    #region SetWavelengthAsync
    public Task<bool> SetWavelengthAsync(int wave, VerifyParams? vp = null, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        // The caller's vp is handed to the wavelength command and can reject the wave before it is
        // sent.
        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetWavelength, vp, token, wave);
    }
    #endregion

    #region WipeLinearAsync
    public Task<bool> WipeLinearAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.WipeLinear, null, token);
    }
    #endregion

    #region WipeRatioAsync
    public Task<bool> WipeRatioAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.WipeRatio, null, token);
    }
    #endregion

    #region GetPowerAsync
    public Task<float?> GetPowerAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<float?>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<float?>(Param, FullProt.GetPower, null, token);
    }

    /// <summary>
    /// Sets the wavelength and then reads power. If the set reply is false, it returns null without
    /// reading.
    /// </summary>
    public async Task<float?> GetPowerAsync(int wave, VerifyParams? vp = null, CancellationToken token = default)
    {
        // In this async method the throw faults the returned task, the same as Task.FromException
        // in the methods above.
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));


        if (!await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetWavelength, vp, token, wave))
            return null;

        // Waits one second after the wavelength change before the reading. The delay does not take
        // the token, so a cancellation during it is seen only by the next command.
        await Task.Delay(1000);

        return await Connection.RunProtocalGenAsync<float?>(Param, FullProt.GetPower, null, token);
    }
    #endregion

    #region EnterCalMode
    public async Task<bool> EnterCalModeAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.EnterCalMode, null, token);
    }
    #endregion

    #region SetLevelAsync
    public async Task<bool> SetLevelAsync(int level, CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetLevel, null, token, level);
    }
    #endregion

    #region SetLinearAsync
    public async Task<bool> SetLinearAsync(int point_1or2, float power, CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        // Accepts exactly two arguments: an int that is 1 or 2, and a float. For example, (2,
        // -10f) passes, while (3, -10f) or (1, -10.0) as a double fails with an ArgumentException.
        VerifyParams vpLinear = (out ArgumentException? ex, object[] args) =>
        {
            if (args.Length == 2 && args[0] is int p && p >= 1 && p <= 2 && args[1] is float)
            {
                ex = null;
                return true;
            }

            ex = new ArgumentException("args[0] is 1 or 2, args[1] is float");
            return false;
        };

        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetLinear, vpLinear,
           token, point_1or2, power);
    }
    #endregion

    #region ExitCalModeAsync
    /// <summary>
    /// With save false this only sends ExitCalMode. With save true a false SaveCal reply returns
    /// false, and calibration mode is not exited.
    /// </summary>
    public async Task<bool> ExitCalModeAsync(bool save = false, CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        if (save)
        {
            if (!await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SaveCal, null, token))
                return false;


            // Waits one second between saving and exiting. Save_ExitCalModeAsync runs the same
            // sequence with a 500 ms wait.
            await Task.Delay(1000);
        }

        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.ExitCalMode, null, token);
    }
    #endregion

    #region EnterCalModeAsync
    /// <summary>
    /// Sets the wavelength, waits 500 ms, then enters calibration mode. It returns false without
    /// entering if the wavelength command fails.
    /// </summary>
    public async Task<bool> EnterCalModeAsync(int wave, VerifyParams? vp = null,
        CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        if (!await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetWavelength, vp, token, wave))
            return false;

        await Task.Delay(500);

        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.EnterCalMode, null, token);
    }
    #endregion

    #region SetLinearAsync
    /// <summary>
    /// Selects the level first and sends the linear point only if that succeeds. The point and
    /// power are checked by the same rule as the two-argument overload.
    /// </summary>
    public async Task<bool> SetLinearAsync(int level, int point_1or2, float power, CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        if (!await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetLevel, null, token, level))
            return false;

        VerifyParams vpLinear = (out ArgumentException? ex, object[] args) =>
        {
            if (args.Length == 2 && args[0] is int p && p >= 1 && p <= 2 && args[1] is float)
            {
                ex = null;
                return true;
            }

            ex = new ArgumentException("args[0] is 1 or 2, args[1] is float");
            return false;
        };

        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetLinear, vpLinear,
            token, point_1or2, power);
    }
    #endregion

    #region Save_ExitCalModeAsync
    /// <summary>
    /// Same order as ExitCalModeAsync(true) but with a 500 ms pause.
    /// </summary>
    public async Task<bool> Save_ExitCalModeAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        if (!await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SaveCal, null, token))
            return false;


        await Task.Delay(500);

        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.ExitCalMode, null, token);
    }
    #endregion

    #region SetRatioAsync
    /// <summary>
    /// Two checks apply: the caller's vp covers the wavelength command, and the fixed vp2 covers
    /// the ratio command. The ratio is sent only after a true wavelength reply.
    /// </summary>
    public async Task<bool> SetRatioAsync(int wave, float ratio, VerifyParams? vp = null, CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        VerifyParams vp2 = (out ArgumentException? ex, object[] args) =>
        {
            if (args.Length == 1 && args[0] is float)
            {
                ex = null;
                return true;
            }

            ex = new ArgumentException("args need 1 arg: ratio");
            return false;
        };
        if (!await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetWavelength, vp, token, wave))
            return false;

        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetRatio, vp2, token, ratio);
    }

    public async Task<bool> SetRatioAsync(float ratio, VerifyParams? vp = null, CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        // A caller-supplied vp replaces the default one-float check instead of adding to it.
        vp ??= new VerifyParams((out ArgumentException? ex, object[] args) =>
        {
            if (args.Length == 1 && args[0] is float)
            {
                ex = null;
                return true;
            }

            ex = new ArgumentException("args need 1 arg: ratio");
            return false;
        });
        return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetRatio, vp, token, ratio);
    }
    #endregion

    #region ExitRatioModeAsync
    /// <summary>
    /// Completes with true at once, sends no command and does not check that a connection is set.
    /// </summary>
    public Task<bool> ExitRatioModeAsync(CancellationToken token = default)
    {
        return Task.FromResult(true);
    }
    #endregion

    #region SetIsoAsync
    /// <summary>
    /// This method is not async, so a missing connection throws at the call itself instead of
    /// faulting the returned task.
    /// </summary>
    public Task<bool> SetIsoAsync(int wave, CancellationToken token = default)
    {
        if (!CheckNotNull)
            throw new ArgumentNullException(null, nameof(CheckNotNull));

        VerifyParams vpIso = (out ArgumentException? ex, object[] args) =>
        {
            // Only the two values 1490 and 1550 pass; any other int, or a missing or non-int
            // argument, is rejected.
            if (args.Length == 1 && args[0] is int w && (w == 1490 || w == 1550))
            {
                ex = null;
                return true;
            }

            ex = new ArgumentException("wave is 1490 or 1550");
            return false;
        };

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetIso, vpIso,
            token, wave);
    }
    #endregion

    #region WipeHistoryAsync
    public Task<bool> WipeHistoryAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.WipeHistory, null, token);
    }
    #endregion

    #region GetHistoryCountAsync
    public Task<int?> GetHistoryCountAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<int?>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<int?>(Param, FullProt.GetHistoryCount, null, token);
    }
    #endregion

    #region GetHistoryAsync
    public Task<OpmRecord?> GetHistoryAsync(int hisId, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<OpmRecord?>(new ArgumentNullException(null, nameof(CheckNotNull)));

        // Checks only the first argument: it must be an int from 1 to 1000 inclusive. For example,
        // 0 and 1001 fail with an ArgumentOutOfRangeException, which is itself an
        // ArgumentException.
        VerifyParams vpHistory = (out ArgumentException? ex, object[] args) =>
        {
            if (args.Length >= 1 && args[0] is int id && id <= 1000 && id >= 1)
            {
                ex = null;
                return true;
            }

            ex = new ArgumentOutOfRangeException("hisId", "args[0] is int: from 1 to 1000");
            return false;
        };

        return Connection.RunProtocalGenAsync<OpmRecord?>(Param, FullProt.GetHistory, vpHistory,
             token, hisId);
    }
    #endregion

    #region TurnVflAsync
    /// <summary>
    /// Sends the on/off flag and the frequency in that order with no argument check, so range
    /// checks are left to the command.
    /// </summary>
    public Task<bool> TurnVflAsync(bool isOpen, int freq, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.TurnVfl,
             null, token, isOpen, freq);
    }
    #endregion

    #region SetVflPowerAsync
    public Task<bool> SetVflPowerAsync(float targetValue, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetVflPower,
             null, token, targetValue);
    }
    #endregion

    #region CalVflPowerAsync
    public Task<bool> CalVflPowerAsync(float curValue, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.CalVflPower,
             null, token, curValue);
    }
    #endregion

    #region SetTimeAsync
    /// <summary>
    /// Always throws NotSupportedException when called, and sends nothing to the device.
    /// </summary>
    [Obsolete]
    public Task<bool> SetTimeAsync(CancellationToken token = default)
    {
        throw new NotSupportedException();
    }
    #endregion

    #region SetBTNameAsync
    public Task<bool> SetBTNameAsync(string name, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetBTName, null, token, name);
    }
    #endregion

    #region SetExtraWavelengthAsync
    /// <summary>
    /// Passes the wavelength and the isInsert flag together to one command. The flag chooses what
    /// the command does with that wavelength, and the arguments are not checked here.
    /// </summary>
    public Task<bool> SetExtraWavelengthAsync(int extraWave, bool isInsert, CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));

        return Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetExtraWavelength, null, token, extraWave, isInsert);
    }
    #endregion

    #region GetExtraWavelengthsAsync
    public Task<int[]?> GetExtraWavelengthsAsync(CancellationToken token = default)
    {
        if (!CheckNotNull)
            return Task.FromException<int[]?>(new ArgumentNullException(null, nameof(CheckNotNull)));

        // The reply is the list of stored extra wavelengths, or null when the command yields
        // nothing.
        return Connection.RunProtocalGenAsync<int[]?>(Param, FullProt.GetExtraWavelengths, null, token);
    }
    #endregion

    #endregion
}
