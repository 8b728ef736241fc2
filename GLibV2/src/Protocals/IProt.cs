/*
 * Declares the capability interfaces that device protocol classes implement. Each exposes
 * ready-made Protocal objects, one per device command, and all derive from IProt, so any protocol
 * can be identified through Idn. Nullable members are optional, and implementations return null
 * for commands their device lacks. IProt_ProdOpm_Pon extends IProt_ProdOpm_PonClient, so code
 * holding only the client interface can still use a full PON protocol.
 */
namespace GLibV2.Protocals;

/// <summary>
/// 设备协议; 协议不支持的成员为 null
/// </summary>
public interface IProt
{
    /// <summary>
    /// Identify query used to check what kind of device is connected.
    /// </summary>
    public Protocal Idn { get; }
}

public interface IProt_Att : IProt
{
    public Protocal<bool> SetAtt { get; }
    /// <summary>
    /// These may be null for attenuators that set the wavelength together with the attenuation, or
    /// that cannot be read back.
    /// </summary>
    public Protocal<bool>? SetWavelength { get; }
    public Protocal<double?>? GetAtt { get; }
}

public interface IProt_Delay : IProt
{
    public Protocal<bool> SetDelay { get; }
}

public interface IProt_Os : IProt
{
    public Protocal<bool> SetChannel { get; }
    public Protocal<int?> GetChannel { get; }
}

public interface IProt_PowerSupply : IProt
{
    public Protocal<bool> LocalMode { get; }
    public Protocal<bool> RemoteMode { get; }
    public Protocal<double?> OutCurrent { get; }
    public Protocal<double?> OutVolt { get; }
}

public interface IProt_EnvStd : IProt
{
    public Protocal<bool> SetWavelength { get; }
    public Protocal<int?> GetWavelength { get; }
    public Protocal<float?> GetPower { get; }
}

/// <summary>
/// Adds continuous measurement control on top of the standard meter commands.
/// </summary>
public interface IProt_EnvStd_AQ : IProt_EnvStd
{
    public Protocal<bool> SetContinuousMeasure { get; }
    public Protocal<bool> CheckContinuousMeasure { get; }
}

public interface IProt_ProdOpm_Basic : IProt
{
    /// <summary>
    /// Model and serial number as a pair. The implementations shown give null when the reply does
    /// not split into exactly two fields.
    /// </summary>
    public Protocal<(string Model, string SN)?>? GetVer { get; }
    public Protocal<bool>? SetName { get; }
    public Protocal<bool>? SetSn { get; }
    public Protocal<int?>? GetWavelength { get; }
    public Protocal<bool>? SetWavelength { get; }
    public Protocal<bool>? WipeLinear { get; }
    public Protocal<bool>? WipeRatio { get; }
    public Protocal<float?>? GetPower { get; }
    public Protocal<bool>? EnterCalMode { get; }
    public Protocal<bool>? SetLevel { get; }
    public Protocal<bool>? SetLinear { get; }
    public Protocal<bool>? SaveCal { get; }
    public Protocal<bool>? ExitCalMode { get; }
    public Protocal<bool>? SetRatio { get; }
    public Protocal<bool>? SetIso { get; }
    public Protocal<bool>? WipeHistory { get; }
    public Protocal<int?>? GetHistoryCount { get; }
    public Protocal<OpmRecord?>? GetHistory { get; }
    public Protocal<bool>? TurnVfl { get; }
    public Protocal<bool>? SetVflPower { get; }
    public Protocal<bool>? CalVflPower { get; }
    public Protocal<bool>? SetBTName { get; }
    public Protocal<bool>? SetExtraWavelength { get; }
    public Protocal<int[]?>? GetExtraWavelengths { get; }
}

/// <summary>
/// The PON commands covering history, thresholds and offsets. Prod_Opm_Pon_2G10 holds its protocol
/// through this interface.
/// </summary>
public interface IProt_ProdOpm_PonClient : IProt
{
    public Protocal<int?>? GetHistoryCount { get; }
    public Protocal<PonRecord?>? GetHistory { get; }
    /// <summary>
    /// Reads a whole threshold group as wavelength and threshold pairs. Of the implementations
    /// shown, only the binary frame protocol supplies it.
    /// </summary>
    public Protocal<(int Wavelength, ThresholdRecord Record)[]?>? GetThresholdSet { get; }
    public Protocal<bool>? SetThresholdSet { get; }
    public Protocal<string?>? GetThresholdName { get; }
    public Protocal<bool>? SetThresholdName { get; }
    public Protocal<ThresholdRecord?>? GetThreshold { get; }
    public Protocal<bool>? SetThreshold { get; }
    public Protocal<float?>? GetOffset { get; }
    public Protocal<bool>? SetOffset { get; }
    public Protocal<bool>? WipeOffset { get; }
}

/// <summary>
/// Adds identity, calibration, VFL, clock and Bluetooth name commands to the client set.
/// </summary>
public interface IProt_ProdOpm_Pon : IProt_ProdOpm_PonClient
{
    public Protocal<(string Model, string SN)?>? GetVer { get; }
    public Protocal<bool>? SetName { get; }
    public Protocal<bool>? SetSn { get; }
    public Protocal<bool>? SetWavelength { get; }
    public Protocal<bool>? WipeHistory { get; }
    public Protocal<bool>? WipeLinear { get; }
    public Protocal<bool>? WipeRatio { get; }
    public Protocal<bool>? EnterCalMode { get; }
    public Protocal<bool>? SaveCal { get; }
    public Protocal<bool>? ExitCalMode { get; }
    public Protocal<bool>? SetIso { get; }
    public Protocal<bool>? SetLevel { get; }
    public Protocal<bool>? SetLinear { get; }
    public Protocal<bool>? SetRatio { get; }
    public Protocal<bool>? TurnVfl { get; }
    public Protocal<bool>? SetVflPower { get; }
    public Protocal<float?>? GetPower { get; }
    /// <summary>
    /// Both implementations shown take no arguments and send the host clock at the moment the order
    /// is built.
    /// </summary>
    public Protocal<bool>? SetTime { get; }
    public Protocal<bool>? SetBTName { get; }
}

/// <summary>
/// Per-channel ADC power readout, implemented by the binary PON protocol alongside
/// IProt_ProdOpm_Pon.
/// </summary>
public interface IProt_ProdCalEx : IProt
{
    public Protocal<float[]?>? GetAllPower_Adc_Channel { get; }
}

/// <summary>
/// No member here is nullable, so every implementation must support all seven commands.
/// </summary>
public interface IProt_Otdr : IProt
{
    public Protocal<bool> StartOtdr { get; }
    public Protocal<bool> SetWavelength { get; }
    public Protocal<bool> SetPluse { get; }
    public Protocal<bool> SetRange { get; }
    public Protocal<bool> SetAvgTime { get; }
    public Protocal<bool> SetResolution { get; }
    public Protocal<bool> TestOtdr { get; }
}
