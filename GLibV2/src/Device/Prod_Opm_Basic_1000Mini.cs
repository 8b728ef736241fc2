/*
 * Drives the mini variant of the serial optical power meter through the same Connection calls and
 * binding rules as the full model, with a Prot_ProdBasic_1000Mini protocol object as FullProt.
 * SetConnParam must bind and identify the device before any guarded member works. Its own
 * SetWavelengthAsync sends nothing and reports success. GetPowerAsync and SetRatioAsync taking a
 * wavelength still send FullProt.SetWavelength before their main command. Calibration and
 * accessory members return fixed values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GLibV2.IO;
using GLibV2.Protocals;

#nullable disable

namespace GLibV2.Device
{
    /// <summary>
    /// HConn_Basic-1000 单机光功率计
    /// 1000, 1000R,1000S,1000mini
    /// </summary>
    public class Prod_Opm_Basic_1000Mini : IProd_Opm_BasicFactroy, IDevice
    {
        /// <summary>
        /// Non-null only between a successful SetConnParam and the next Reset; guarded calls fail
        /// while it is null.
        /// </summary>
        public ConnParam Param { get; protected set; }

        public IProt IdnProt => FullProt;

        public bool CheckNotNull => Param != null;

        /// <summary>
        /// Undoes the SerialConnParamInLock from SetConnParam before dropping the reference;
        /// harmless when nothing is bound.
        /// </summary>
        public void Reset()
        {
            if (Param != null)
                Connection.SerialConnParamOutLock((SerialConnParam)Param);
            Param = null;
        }

        public async Task<bool> SetConnParam(ConnParam serialConnParam)
        {
            // Parameters of another ConnParam type are rejected with false and the existing
            // binding stays in place.
            if (serialConnParam is SerialConnParam x)
            {
                // Frees the previous binding so only the new parameters stay registered.
                Reset();
                Param = x;
                Connection.SerialConnParamInLock(x);
                try
                {
                    // Identification must return a non-null result for the binding to stick. Any
                    // exception is caught so the code falls through to Reset and returns false.
                    if (await Connection.RunProtocalAsync(Param, IdnProt.Idn) != null)
                        return true;
                }
                catch { }
                Reset();
            }
            return false;
        }

        /// <summary>
        /// A missing binding becomes a faulted task rather than a synchronous exception.
        /// </summary>
        public Task<object> IdnAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                return Task.FromException<object>(new ArgumentNullException(null, nameof(CheckNotNull)));
            return Connection.RunProtocalAsync(Param, FullProt.Idn, null, token);
        }

        public bool TryIdn(out object result, out Exception ex)
        {
            // Out values must be assigned before the early return, so both start as null.
            result = null; ex = null;
            if (!CheckNotNull)
                return false;
            // Blocking form of IdnAsync using the serial-specific Connection path.
            return Connection.TryRunProtocalSerialDynamic((SerialConnParam)Param, FullProt.Idn, null, out result, out ex);
        }

        /// <summary>
        /// No version query is sent; null is the result.
        /// </summary>
        public Task<(string, string)?> GetVerAsync(CancellationToken token = default)
        {
            return Task.FromResult<(string, string)?>(null);
        }

        /// <summary>
        /// Name and serial-number writes are accepted without contacting the device.
        /// </summary>
        public Task<bool> SetNameAsync(string name, CancellationToken token = default)
        {
            return Task.FromResult(true);
        }

        public Task<bool> SetSnAsync(string sn, CancellationToken token = default)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Reports success without sending anything, so callers cannot tell from this whether the
        /// meter's wavelength changed.
        /// </summary>
        public Task<bool> SetWavelengthAsync(int wave, VerifyParams vp = null, CancellationToken token = default)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// No exchange; always true.
        /// </summary>
        public Task<bool> WipeLinearAsync(CancellationToken token = default)
        {
            return Task.FromResult(true);
        }

        public Task<bool> WipeRatioAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));
            return Connection.RunProtocalGenAsync<bool>(Param, FullProt.WipeRatio, null, token);
        }

        public Task<float?> GetPowerAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                return Task.FromException<float?>(new ArgumentNullException(null, nameof(CheckNotNull)));
            return Connection.RunProtocalGenAsync<float?>(Param, FullProt.GetPower, null, token);
        }

        /// <summary>
        /// Sends the wavelength command directly through FullProt rather than through
        /// SetWavelengthAsync, waits one second, then reads power. It returns null if the
        /// wavelength exchange reports false. The throw from the guard reaches the caller through
        /// the task because the method is async.
        /// </summary>
        public async Task<float?> GetPowerAsync(int wave, VerifyParams vp = null, CancellationToken token = default)
        {
            if (!CheckNotNull)
                throw new ArgumentNullException(null, nameof(CheckNotNull));
            if (!await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetWavelength, vp, token, wave))
                return null;
            // Keeps a fixed one-second gap between the wavelength write and the power read.
            await Task.Delay(1000);
            return await Connection.RunProtocalGenAsync<float?>(Param, FullProt.GetPower, null, token);
        }

        /// <summary>
        /// Calibration members from here return false with no exchange.
        /// </summary>
        public Task<bool> EnterCalModeAsync(CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> SetLevelAsync(int level, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> SetLinearAsync(int point_1or2, float power, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> ExitCalModeAsync(bool save = false, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> EnterCalModeAsync(int wave, VerifyParams vp = null, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> SetLinearAsync(int level, int point_1or2, float power, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> Save_ExitCalModeAsync(CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// The caller's vp checks only the wavelength exchange; CheckRatioArgs always validates the
        /// ratio exchange.
        /// </summary>
        public async Task<bool> SetRatioAsync(int wave, float ratio, VerifyParams vp = null, CancellationToken token = default)
        {
            if (!CheckNotNull)
                throw new ArgumentNullException(null, nameof(CheckNotNull));
            if (!await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetWavelength, vp, token, wave))
                return false;
            return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetRatio, CheckRatioArgs, token, ratio);
        }

        public async Task<bool> SetRatioAsync(float ratio, VerifyParams vp = null, CancellationToken token = default)
        {
            if (!CheckNotNull)
                throw new ArgumentNullException(null, nameof(CheckNotNull));
            // Falls back to CheckRatioArgs so the ratio argument is validated even without a
            // caller-supplied verifier.
            if (vp == null)
                vp = CheckRatioArgs;
            return await Connection.RunProtocalGenAsync<bool>(Param, FullProt.SetRatio, vp, token, ratio);
        }

        public Task<bool> ExitRatioModeAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                return Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));
            // Reaching ExitRatioMode needs the concrete Prot_ProdBasic_1000 type, so this cast
            // succeeds only when FullProt is, or derives from, that class.
            return Connection.RunProtocalGenAsync<bool>(Param, ((Prot_ProdBasic_1000)FullProt).ExitRatioMode, null, token);
        }

        public Task<int?> GetWavelengthAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                return Task.FromException<int?>(new ArgumentNullException(null, nameof(CheckNotNull)));
            return Connection.RunProtocalGenAsync<int?>(Param, FullProt.GetWavelength, null, token);
        }

        /// <summary>
        /// History, VFL, clock and Bluetooth-name members return false with no exchange.
        /// </summary>
        public Task<bool> WipeHistoryAsync(CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> TurnVflAsync(bool isOpen, int freq, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> SetVflPowerAsync(float value, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> SetTimeAsync(CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> SetBTNameAsync(string name, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        public Task<bool> SetExtraWavelengthAsync(int extraWave, bool isInsert, CancellationToken token = default)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// An empty array, not null, keeps enumeration by callers free of null checks.
        /// </summary>
        public Task<int[]> GetExtraWavelengthsAsync(CancellationToken token = default)
        {
            return Task.FromResult(Array.Empty<int>());
        }

        /// <summary>
        /// Created once per instance and also exposed as IdnProt.
        /// </summary>
        public IProt_ProdOpm_Basic FullProt { get; }
            = new Prot_ProdBasic_1000Mini();

        /// <summary>
        /// Verifier passed as VerifyParams: true only for a single boxed float argument. { 2f }
        /// passes; { 2 } fails because a boxed int is not a float, and { 2f, 3f } fails on length,
        /// each with ex carrying the message below.
        /// </summary>
        private static bool CheckRatioArgs(out ArgumentException ex, object[] args)
        {
            if (args.Length == 1 && args[0] is float)
            {
                ex = null;
                return true;
            }
            ex = new ArgumentException("args need 1 arg: ratio");
            return false;
        }
    }
}
