/*
 * Connects to the 2G10 PON meter over a serial port. It keeps only serial parameters and probes
 * the device with the binary frame identify command. When a reply comes back it exposes that
 * protocol as the client protocol. If no reply comes or any exception is thrown, it resets and
 * returns false.
 */
using GLibV2.IO;
using GLibV2.Protocals;
namespace GLibV2.Device;
public class Prod_Opm_Pon_2G10 : Prod_Opm_Pon_Gen
{
    /// <summary>
    /// Hides the base property. It is assigned only after the identify probe has been answered.
    /// </summary>
    public new IProt_ProdOpm_PonClient? PonClientProt { get; protected set; }
    public async override Task<bool> SetConnParam(ConnParam serialConnParam)
    {
        if (serialConnParam is SerialConnParam connParam)
        {
            Reset();
            Param = connParam;
            Connection.SerialConnParamInLock(connParam);
            try
            {
                PonFullProt = new Prot_ProdPon_Hex();
                if (await Connection.RunProtocalAsync(Param, PonFullProt.Idn) is not null)
                {
                    PonClientProt = PonFullProt;
                    return true;
                }
            }
            catch { }
            Reset();
        }
        return false;
    }
}
