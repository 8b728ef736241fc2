/*
 * Controls an OTDR over a serial connection, using a Prot_ProdOtdr that is created once and never
 * cleared. Only Param marks the connected state. TestOtdr sends a fixed sequence of setup commands
 * and then starts the test.
 */
using GLibV2.Protocals;
using GLibV2.Utils;
using GLibV2.IO;

namespace GLibV2.Device;
public class Prod_Otdr_1000Mini : IProd_Otdr
{
    public ConnParam? Param { get; protected set; }

    /// <summary>
    /// Created when the object is built, so Reset and a failed SetConnParam leave it in place.
    /// </summary>
    public IProt_Otdr FullProt { get; } = new Prot_ProdOtdr();
    public IProt? IdnProt => FullProt;
    public bool CheckNotNull => (Param is not null);

    public Task<object?> IdnAsync(CancellationToken token = default)
    {
        // Returns a faulted Task instead of throwing, so the error surfaces only when the caller
        // awaits it.
        if (!CheckNotNull) return Task.FromException<object?>(new ArgumentNullException(null, nameof(CheckNotNull)));
        return Connection.RunProtocalAsync(Param!, FullProt!.Idn, null, token);
    }
    public bool TryIdn(out object? result, out Exception? ex)
    {
        result = default;
        ex = null;
        if (!CheckNotNull)
        {
            return false;
        }
        return Connection.TryRunProtocalSerialDynamic((SerialConnParam)Param!, FullProt!.Idn, null, out result, out ex);
    }

    public void Reset()
    {
        if (Param is not null)
        {
            Connection.SerialConnParamOutLock((SerialConnParam)Param);
        }
        Param = null;
    }

    public async Task<bool> SetConnParam(ConnParam serialConnParam)
    {
        if (serialConnParam is SerialConnParam connParam)
        {
            Reset();
            Param = connParam;
            Connection.SerialConnParamInLock(connParam);
            try
            {
                if (await Connection.RunProtocalAsync(Param, IdnProt!.Idn) is not null)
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
    /// The setup steps run in order: start, wavelength, pulse, range, averaging time from timeSec,
    /// and resolution. Their bool results are ignored, so the return value reflects only the final
    /// TestOtdr command.
    /// </summary>
    public async Task<bool> TestOtdr(int wavelength, int pluse, int range, int timeSec, OtdrResolution reso = OtdrResolution.Default, CancellationToken token = default)
    {
        if (!CheckNotNull) return await Task.FromException<bool>(new ArgumentNullException(null, nameof(CheckNotNull)));
        await Connection.RunProtocalGenAsync<bool>(Param!, FullProt!.StartOtdr, null, token);
        await Connection.RunProtocalGenAsync<bool>(Param!, FullProt.SetWavelength, null, token, wavelength);
        await Connection.RunProtocalGenAsync<bool>(Param!, FullProt.SetPluse, null, token, pluse);
        await Connection.RunProtocalGenAsync<bool>(Param!, FullProt.SetRange, null, token, range);
        await Connection.RunProtocalGenAsync<bool>(Param!, FullProt.SetAvgTime, null, token, TimeSpan.FromSeconds(timeSec));
        await Connection.RunProtocalGenAsync<bool>(Param!, FullProt.SetResolution, null, token, reso);
        return await Connection.RunProtocalGenAsync<bool>(Param!, FullProt.TestOtdr, null, token);
    }
    public Task<bool> TestOtdr(int wavelength, int timeSec, OtdrResolution reso = OtdrResolution.Default, CancellationToken token = default)
    {
        // Forwards the fixed values 50000 for pulse and 500000 for range to the full overload.
        return TestOtdr(wavelength, 50000, 500000, timeSec, reso, token);
    }
}
