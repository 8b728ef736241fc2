/*
 * Adapts the WG3020 driver to a model that takes only an attenuation value, by overriding
 * SetAttAsync and the protocol object while keeping connection handling and reads from the base
 * class.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GLibV2.IO;
using GLibV2.Protocals;

namespace GLibV2.Device;

public class Env_Att_WG3019 : Env_Att_WG3020
{
    /// <summary>
    /// Sends one command with the attenuation only: wavelength is ignored and not rounded, and
    /// _currentWavelength is left unchanged.
    /// </summary>
    public override Task<bool> SetAttAsync(int wavelength, double attValue, CancellationToken token = default, params int[] extra_args)
    {
        if (!CheckNotNull)
        {
            throw new ArgumentNullException(null, nameof(CheckNotNull));
        }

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
        return Connection.RunProtocalGenAsync<bool>(Param!, AttProt.SetAtt, verifyParam, token, attValue);
    }

    public override IProt_Att AttProt { get; protected set; } = new Prot_EnvAtt_WG3019();
}
