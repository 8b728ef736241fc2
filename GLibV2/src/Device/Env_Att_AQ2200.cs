/*
 * Drives a multi-slot optical attenuator over TCP, with commands supplied by the
 * Prot_EnvAtt_AQ2200 protocol object. SetConnParam stores the TcpConnParam, calls
 * TcpConnParamInLock on it and confirms the device with an Idn exchange, and Reset calls
 * TcpConnParamOutLock and clears Param. Setting attenuation is two device commands, wavelength and
 * then attenuation, both aimed at a slot taken from the first extra argument. Wavelength is cached
 * locally, while attenuation is read back from the device.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GLibV2.IO;
using GLibV2.Protocals;

namespace GLibV2.Device;

public sealed class Env_Att_AQ2200 : IEnv_Att, IDevice
{
    public ConnParam? Param { get; private set; }
    public IProt? IdnProt => AttProt;
    public bool CheckNotNull => Param != null;

    public IProt_Att AttProt => new Prot_EnvAtt_AQ2200();

    /// <summary>
    /// Throws when no connection parameter is set; the methodName argument is not used.
    /// </summary>
    private void Check(string methodName = "")
    {
        if (!CheckNotNull)
        {
            throw new ArgumentNullException(nameof(TcpConnParam), "need excute SetConnParam successfully first.");
        }
    }

    public void Reset()
    {
        if (Param != null)
        {
            Connection.TcpConnParamOutLock((TcpConnParam)Param!);
        }

        Param = null;
    }

    public async Task<bool> SetConnParam(ConnParam tcpConnParam)
    {
        if (tcpConnParam is TcpConnParam param)
        {
            Reset();
            Param = param;

            Connection.TcpConnParamInLock(param);

            try
            {
                // A bool result counts as success only when true, any other non-null result counts
                // as success, and null, false or an exception lead to the Reset below.
                var result = await Connection.RunProtocalAsync(Param!, AttProt.Idn!);

                if (result is not null)
                {
                    if (result is bool bo)
                    {
                        if (bo)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            Reset();
        }

        return false;
    }

    public Task<object?> IdnAsync(CancellationToken token = default)
    {
        Check();
        return Connection.RunProtocalAsync(Param!, IdnProt!.Idn, token: token);
    }

    public bool TryIdn(out object? result, out Exception? ex)
    {
        result = default;
        ex = default;

        // Reports only whether a parameter is set, without contacting the device, and always
        // leaves result and ex null.
        if (!CheckNotNull)
        {
            return false;
        }
        return true;
    }

    public async Task<bool> SetAttAsync(int wavelength, double attValue, CancellationToken token = default, params int[] extra_args)
    {
        if (!CheckNotNull)
        {
            throw new ArgumentNullException(null, nameof(CheckNotNull));
        }

        // With no extra arguments the slot is 0, which both checkers below reject because they
        // require a slot from 1 to 9.
        var slot = extra_args.FirstOrDefault();

        static bool VerifyWaveFunc(out ArgumentException? ex, object[] args)
        {
            if (args.Length == 2
                && args[0] is int slot and <= 9 and >= 1
                && args[1] is int wave and <= 1700 and >= 700)
            {
                ex = default;
                return true;
            }

            ex = new ArgumentOutOfRangeException(nameof(args), "args[0] is slot: from 1 to 9, args[1] is wavelength: from 700 to 1700");
            return false;
        }

        static bool VerifyAttFunc(out ArgumentException? ex, object[] args)
        {
            // Attenuation here may be negative, from -10 to 60, unlike the wavelength check, which
            // keeps 700 to 1700.
            if (args.Length == 2
                && args[0] is int slot and <= 9 and >= 1
                && args[1] is double attValue and >= -10 and <= 60)
            {
                ex = default;
                return true;
            }

            ex = new ArgumentOutOfRangeException(nameof(args), "args[0] is slot: from 1 to 9, args[1] is attValue: from -10.00 to 60.00");
            return false;
        }

        var vpWave = new VerifyParams(VerifyWaveFunc);
        var vpAtt = new VerifyParams(VerifyAttFunc);


        // The wavelength is sent before the attenuation, and a false result stops the sequence
        // before the attenuation command is sent.
        if (!await Connection.RunProtocalGenAsync<bool>(Param!, AttProt.SetWavelength, vpWave, token, slot, wavelength))
        {
            return false;
        }
        // Waits a fixed 100 ms between the two commands and does not observe the token during this
        // wait.
        await Task.Delay(100);
        if (!await Connection.RunProtocalGenAsync<bool>(Param!, AttProt.SetAtt, vpAtt, token, slot, attValue))
        {
            return false;
        }
        // Both cached values are written only after both commands returned true.
        _currentWavelength = wavelength;
        _currentAttValue = attValue;
        return true;
    }

    private int? _currentWavelength;
    private double? _currentAttValue;
    public Task<int?> GetWavelength(CancellationToken token = default, params int[] extra_args)
    {
        return Task.FromResult(_currentWavelength);
    }

    /// <summary>
    /// Unlike GetWavelength, this queries the device for the slot given as the first extra argument
    /// rather than using the cached attenuation.
    /// </summary>
    public async Task<double?> GetAttValue(CancellationToken token = default, params int[] extra_args)
    {
        if (!CheckNotNull)
        {
            throw new ArgumentNullException(null, nameof(CheckNotNull));
        }

        var slot = extra_args.FirstOrDefault();

        static bool VerifyFunc(out ArgumentException? ex, object[] args)
        {
            if (args.Length == 1
                && args[0] is int slot and <= 9 and >= 1)
            {
                ex = default;
                return true;
            }

            ex = new ArgumentOutOfRangeException(nameof(args), "args[0] is slot: from 1 to 9");
            return false;
        }

        var vpGet = new VerifyParams(VerifyFunc);

        return await Connection.RunProtocalGenAsync<double?>(Param!, AttProt.GetAtt, vpGet, token, slot);
    }
}
