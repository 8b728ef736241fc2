namespace GLibV2.IO;

/// <summary>
/// 设备通信配置
/// </summary>
public abstract record ConnParam;

/// <summary>
/// 串口通信配置
/// </summary>
public record SerialConnParam(string PortName, int BaudRate) : ConnParam;

/// <summary>
/// 以太网通信配置
/// </summary>
public record TcpConnParam(string Ip, int Port, bool IsServer = false) : ConnParam;
