/*
 * Drives a multi-channel device that switches a channel with a true command and back with a false
 * command, holding the first state for a requested time. SetConnParam only stores the serial
 * parameter and calls SerialConnParamInLock on it, without contacting the device, and Reset calls
 * SerialConnParamOutLock and clears Param. Each SetDelay overload subtracts the time already spent
 * on the first command, plus a fixed 3.8 ms, from the wait, so the hold time includes the command
 * time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using GLibV2.IO;
using GLibV2.Protocals;

namespace GLibV2.Device;

public sealed class Env_Delay_LCUSX8 : IEnv_Delay, IDevice
{
    public ConnParam? Param { get; private set; }
    public IProt? IdnProt => DelayProt;
    public IProt_Delay DelayProt => new Prot_Delay_LCUSX8();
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
                // Success is returned without any device exchange, so the catch and the Reset
                // after it are not reached in practice.
                await Task.Delay(1);
                return true;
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

    public async Task<bool> SetDelay(int channel, TimeSpan interval, CancellationToken token = default)
    {
        if (!CheckNotNull)
        {
            throw new ArgumentNullException(null, nameof(CheckNotNull));
        }

        var sw = Stopwatch.StartNew();
        await Connection.RunProtocalGenAsync<bool>(Param!, DelayProt.SetDelay, null, token, channel, true);
        interval -= sw.Elapsed;
        // For example, with a 50 ms interval and a first command that took 10 ms, the wait is 50 −
        // 10 − 3.8 = 36.2 ms; if the remainder is zero or negative, there is no wait.
        interval -= TimeSpan.FromMilliseconds(3.8);
        if (interval > TimeSpan.Zero)
        {
            // Cancellation ends the wait without throwing, so the false command is still sent
            // before the token is checked below.
            await Task.Delay(interval, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
        sw.Stop();
        await Connection.RunProtocalGenAsync<bool>(Param!, DelayProt.SetDelay, null, token, channel, false);
        // Throws only after the channel has been switched back, so a cancelled call still restores
        // the second state.
        token.ThrowIfCancellationRequested();
        return true;
    }

    public async Task<bool> SetDelay(int channel, TimeSpan closeInterval, TimeSpan openInterval, CancellationToken token = default)
    {
        if (!CheckNotNull)
        {
            throw new ArgumentNullException(null, nameof(CheckNotNull));
        }

        var sw = Stopwatch.StartNew();
        await Connection.RunProtocalGenAsync<bool>(Param!, DelayProt.SetDelay, null, token, channel, true);
        var interval = closeInterval - sw.Elapsed;
        interval -= TimeSpan.FromMilliseconds(3.8);
        if (interval > TimeSpan.Zero)
        {
            await Task.Delay(interval, token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
        sw.Stop();

        // The second interval is timed from just before the false command, the same way as the
        // first one.
        sw.Restart();
        await Connection.RunProtocalGenAsync<bool>(Param!, DelayProt.SetDelay, null, token, channel, false);
        interval = openInterval - sw.Elapsed;
        interval -= TimeSpan.FromMilliseconds(3.8);
        if (interval > TimeSpan.Zero)
        {
            // This wait does throw on cancellation, but the channel has already been switched back
            // by then.
            await Task.Delay(interval, token);
        }
        sw.Stop();
        return true;
    }
}
