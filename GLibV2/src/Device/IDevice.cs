/*
 * Defines the device contracts that the connection code drives. IDevice is the shared base.
 * SetConnParam attaches a connection and checks it with an identity query. Reset detaches it.
 * IdnAsync and TryIdn repeat the identity query. Each derived interface adds a protocol property
 * and async operations for one device family. Setters return a bool. Getters return a nullable
 * value or a tuple. The implementations in this document require a successful SetConnParam before
 * any other operation, and a failed SetConnParam leaves the device reset.
 */
using GLibV2.Protocals;
using GLibV2.IO;

namespace GLibV2.Device;
/// <summary>
/// Base contract shared by every device interface below. Param and IdnProt stay null until a
/// connection is attached, and Reset returns the device to that state.
/// </summary>
public interface IDevice
{
    public ConnParam? Param { get; }
    public IProt? IdnProt { get; }
    /// <summary>
    /// In the implementations shown, this is true only when Param and the protocol object are both
    /// set. The OTDR device checks Param alone, because its protocol always exists.
    /// </summary>
    public bool CheckNotNull { get; }
    public void Reset();
    /// <summary>
    /// Returns true only when the identity query answers. In the implementations shown, a parameter
    /// that is not a SerialConnParam returns false without changing the current connection.
    /// </summary>
    public Task<bool> SetConnParam(ConnParam connParam);
    public Task<object?> IdnAsync(CancellationToken token = default);
    /// <summary>
    /// Synchronous form of IdnAsync. The implementations shown return false with null outputs when
    /// no connection is attached, instead of throwing.
    /// </summary>
    public bool TryIdn(out object? result, out Exception? ex);
}

public interface IEnv_Att : IDevice
{
    public IProt_Att? AttProt { get; }
    /// <summary>
    /// extra_args is a params array placed after an optional token. Callers who pass extra values
    /// by position must therefore also pass a token, or name the extra_args argument.
    /// </summary>
    public Task<bool> SetAttAsync(int wavelength, double attValue, CancellationToken token = default, params int[] extra_args);
    public Task<int?> GetWavelength(CancellationToken token = default, params int[] extra_args);
    public Task<double?> GetAttValue(CancellationToken token = default, params int[] extra_args);
}
public interface IEnv_Delay : IDevice
{
    public IProt_Delay? DelayProt { get; }

    public Task<bool> SetDelay(int channel, TimeSpan interval, CancellationToken token = default);
    public Task<bool> SetDelay(int channel, TimeSpan closeInterval, TimeSpan openInterval, CancellationToken token = default);
}
public interface IEnv_Os : IDevice
{
    public IProt_Os? OsProt { get; }
    public Task<bool> SetChannel(int channel, CancellationToken token = default);
}
public interface IEnv_PowerSupply : IDevice
{
    public IProt_PowerSupply? PowerSupplyProt { get; }
    public Task<bool> LocalModeAsync(CancellationToken token = default);
    public Task<bool> RemoteModeAsync(CancellationToken token = default);
    public Task<double?> OutCurrentAsync(int channel, CancellationToken token = default);
    public Task<double?> OutVoltAsync(int channel, CancellationToken token = default);
}
public interface IEnv_Std : IDevice
{
    public IProt_EnvStd? StdProt { get; }
    public Task<float?> GetPowerAsync(int wavelength, CancellationToken token = default, params int[] extra_args);
}

public interface IProd_Opm_BasicFactroy : IDevice
{
    public IProt_ProdOpm_Basic? FullProt { get; }

    /// <summary>
    /// Here the serial number is nullable, unlike GetVerAsync in IProd_Opm_PonFactroy, where SN is
    /// a non-nullable string.
    /// </summary>
    public Task<(string Model, string? SN)?> GetVerAsync(CancellationToken token = default);
    public Task<bool> SetNameAsync(string name, CancellationToken token = default);
    public Task<bool> SetSnAsync(string sn, CancellationToken token = default);
    public Task<bool> SetWavelengthAsync(int wavelength, VerifyParams? vp = null, CancellationToken token = default);
    public Task<int?> GetWavelengthAsync(CancellationToken token = default);
    public Task<bool> WipeHistoryAsync(CancellationToken token = default);
    public Task<bool> WipeLinearAsync(CancellationToken token = default);
    public Task<bool> WipeRatioAsync(CancellationToken token = default);
    public Task<bool> EnterCalModeAsync(int wave, VerifyParams? vp = null, CancellationToken token = default);
    public Task<bool> Save_ExitCalModeAsync(CancellationToken token = default);
    public Task<bool> SetLinearAsync(int level, int point_1or2, float power, CancellationToken token = default);
    /// <summary>
    /// Overload with no wave or VerifyParams argument. It sits beside the wave-taking
    /// EnterCalModeAsync above.
    /// </summary>
    public Task<bool> EnterCalModeAsync(CancellationToken token = default);
    public Task<bool> SetLevelAsync(int level, CancellationToken token = default);
    public Task<bool> SetLinearAsync(int point_1or2, float power, CancellationToken token = default);
    /// <summary>
    /// With the default save = false, this form does not request a save. Save_ExitCalModeAsync is
    /// the combined save-and-exit call.
    /// </summary>
    public Task<bool> ExitCalModeAsync(bool save = false, CancellationToken token = default);
    public Task<bool> SetRatioAsync(int wave, float ratio, VerifyParams? vp = null, CancellationToken token = default);
    public Task<bool> TurnVflAsync(bool isOpen, int freq, CancellationToken token = default);
    public Task<bool> SetVflPowerAsync(float value, CancellationToken token = default);
    public Task<float?> GetPowerAsync(int wavelength, VerifyParams? vp = null, CancellationToken token = default);
    public Task<bool> SetTimeAsync(CancellationToken token = default);
    public Task<bool> SetBTNameAsync(string name, CancellationToken token = default);
    public Task<bool> SetExtraWavelengthAsync(int extraWave, bool isInsert, CancellationToken token = default);
    /// <summary>
    /// Unlike the other getters, this returns a non-nullable array rather than null.
    /// </summary>
    public Task<int[]> GetExtraWavelengthsAsync(CancellationToken token = default);
    public Task<bool> ExitRatioModeAsync(CancellationToken token = default);
}
public interface IProd_Opm_PonClient : IDevice
{
    public IProt_ProdOpm_PonClient? PonClientProt { get; }
    public Task<int?> GetHistoryCountAsync(CancellationToken token = default);
    public Task<PonRecord?> GetHistoryAsync(int hisId, CancellationToken token = default);
    public Task<string?> GetThresholdNameAsync(int thId, CancellationToken token = default);
    public Task<bool> SetThresholdNameAsync(int thId, string name, CancellationToken token = default);
    public Task<ThresholdRecord?> GetThresholdAsync(int thId, int wavelength, CancellationToken token = default);
    public Task<bool> SetThresholdAsync(int thId, int wavelength, ThresholdRecord record, CancellationToken token = default);
    public Task<(int Wavelength, ThresholdRecord Record)[]?> GetThresholdSetAsync(int thId, CancellationToken token = default);
    public Task<bool> SetThresholdSetAsync(int thId, (int Wavelength, ThresholdRecord Record)[] values, CancellationToken token = default);
    public Task<float?> GetOffsetAsync(int wavelength, bool isBrust, CancellationToken token = default);
    public Task<bool> SetOffsetAsync(int wavelength, bool isBrust, float offset, CancellationToken token = default);
    public Task<bool> WipeOffsetAsync(CancellationToken token = default);
}

public interface IProd_Opm_PonFactroy : IDevice
{
    public IProt_ProdOpm_Pon? PonFullProt { get; }
    public Task<(string Model, string SN)?> GetVerAsync(CancellationToken token = default);
    public Task<bool> SetNameAsync(string name, CancellationToken token = default);
    public Task<bool> SetSnAsync(string sn, CancellationToken token = default);
    public Task<bool> SetWavelengthAsync(int wavelength, bool isBrust, CancellationToken token = default);
    public Task<bool> WipeHistoryAsync(CancellationToken token = default);
    public Task<bool> WipeLinearAsync(CancellationToken token = default);
    public Task<bool> WipeRatioAsync(CancellationToken token = default);
    public Task<bool> EnterCalModeAsync(CancellationToken token = default);
    public Task<bool> SaveCalAsync(CancellationToken token = default);
    public Task<bool> ExitCalModeAsync(CancellationToken token = default);
    public Task<bool> SetIsoAsync(int wavelength, CancellationToken token = default);
    public Task<bool> SetLevelAsync(int level, CancellationToken token = default);
    public Task<bool> SetLinearAsync(int point_1or2, float power, CancellationToken token = default);
    public Task<bool> SetRatioAsync(float power, CancellationToken token = default);
    public Task<bool> TurnVfl(bool isOpen, int freq, CancellationToken token = default);
    public Task<bool> SetVflPower(float value, CancellationToken token = default);
    public Task<float?> GetPowerAsync(int wavelength, bool isBrust, CancellationToken token = default);
    public Task<bool> SetTime(CancellationToken token = default);
    public Task<bool> SetBTName(string name, CancellationToken token = default);
}
public interface IProd_Otdr : IDevice
{
    /// <summary>
    /// Non-nullable, unlike the protocol properties of the other interfaces. Prod_Otdr_1000Mini
    /// creates it when the object is constructed.
    /// </summary>
    public IProt_Otdr FullProt { get; }
    public Task<bool> TestOtdr(int wavelength, int pluse, int range, int timeSec, OtdrResolution reso = OtdrResolution.Default, CancellationToken token = default);
    public Task<bool> TestOtdr(int wavelength, int timeSec, OtdrResolution reso = OtdrResolution.Default, CancellationToken token = default);
}
