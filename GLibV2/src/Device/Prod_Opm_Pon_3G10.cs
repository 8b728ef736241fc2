/*
 * Specialises Prod_Opm_Pon_2G10 to connect through Prot_ProdPon_3G10HexString and to validate
 * threshold-set writes before they are sent. Connection follows the same lock, identify,
 * release-on-failure sequence as the base devices.
 */
using GLibV2.IO;
using GLibV2.Protocals;
namespace GLibV2.Device;
public class Prod_Opm_Pon_3G10 : Prod_Opm_Pon_2G10
{
    public async override Task<bool> SetConnParam(ConnParam serialConnParam)
    {
        if (serialConnParam is SerialConnParam connParam)
        {
            Reset();
            Param = connParam;
            Connection.SerialConnParamInLock(connParam);
            try
            {
                PonFullProt = new Prot_ProdPon_3G10HexString();
                if (await Connection.RunProtocalAsync(Param, PonFullProt.Idn) is not null)
                {
                    // Once Idn has answered, the client protocol is set to the same object, so
                    // client and factory calls share one protocol instance.
                    PonClientProt = PonFullProt;
                    return true;
                }
            }
            catch { }
            Reset();
        }
        return false;
    }
    public override Task<bool> SetThresholdSetAsync(int thId, (int Wavelength, ThresholdRecord Record)[] values, CancellationToken token = default)
    {
        Check(nameof(SetThresholdSetAsync));
        // Accepts args only when there are at least two, args[0] is an int from 1 to 10, and
        // args[1] is an array of exactly three entries whose wavelengths are 1490, 1550 and 1577
        // in that order. For example, thId 3 with the wavelengths 1490, 1577, 1550 fails on the
        // array check.
        VerifyParams VerifyParam = (out ArgumentException? ex, object[] args) =>
        {
            if (args.Length >= 2)
            {
                if (args[0] is int id && id <= 10 && id >= 1)
                {
                    var records = args[1] as (int Wavelength, ThresholdRecord Record)[];
                    if (records is not null && records.Length == 3 && records[0].Wavelength == 1490 && records[1].Wavelength == 1550 && records[2].Wavelength == 1577)
                    {
                        ex = null;
                        return true;
                    }
                    ex = new ArgumentOutOfRangeException("values", "args[1] is (int, ThresholdRecord)[], Length: 3.");
                    return false;
                }
                ex = new ArgumentOutOfRangeException("thId", "args[0] is int: from 1 to 1000.");
                return false;
            }
            ex = new ArgumentException("need 2 args.");
            return false;
        };
        // Unlike the base version, this passes the validator above, with thId and values given in
        // the order the validator reads them.
        return Connection.RunProtocalGenAsync<bool>(Param!, PonClientProt!.SetThresholdSet, VerifyParam, token, thId, values);
    }
}
