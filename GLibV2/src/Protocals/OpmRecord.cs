namespace GLibV2.Protocals;

/// <summary>
/// 一条功率记录
/// </summary>
public record OpmRecord(int Wavelength, float Power);

/// <summary>
/// 一个波长的阈值: 不低于 Pass 为通过, 低于 Fail 为不通过, 其间为警告
/// </summary>
public record ThresholdRecord(float Pass, float Fail);

/// <summary>
/// OTDR 分辨率
/// </summary>
public enum OtdrResolution
{
    /// <summary>
    /// Names are upper-cased and sent as the OTDR:RES argument, so renaming a member changes the
    /// command.
    /// </summary>
    Default,
    High,
    Low
}
