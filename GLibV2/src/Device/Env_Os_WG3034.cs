/*
 * Drives a switch with channels 0 through 24 over a serial link via the shared Connection helper.
 * SetConnParam must succeed first; it releases any earlier parameter, registers the new one and
 * keeps it only when an identification query answers. SetChannel reads the current channel and
 * writes only when it differs, validating the request against 0..24.
 */
using GLibV2.IO;
using GLibV2.Protocals;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace GLibV2.Device
{
    public class Env_Os_WG3034 : IEnv_Os
    {
        /// <summary>
        /// The init accessor lets a caller supply another IProt_Os; IdnProt reads through this
        /// property, so every command uses the same protocol object.
        /// </summary>
        public IProt_Os OsProt { get; init; } = new Prot_EnvOs_WG3034();

        /// <summary>
        /// 设备IDN协议
        /// </summary>
        public IProt IdnProt => OsProt;

        /// <summary>
        /// 设备通信配置
        /// </summary>
        public ConnParam? Param { get; protected set; }

        /// <summary>
        /// 参数不为空
        /// </summary>
        [MemberNotNullWhen(true, nameof(Param))]
        public bool CheckNotNull => Param != null;

        /// <summary>
        /// 修改串口配置参数
        /// </summary>
        /// <param name="serialConnParam"></param>
        /// <returns>是否成功</returns>
        public async Task<bool> SetConnParam(ConnParam serialConnParam)
        {
            // Any non-serial ConnParam returns false and leaves Param as it was.
            if (serialConnParam is SerialConnParam serialConn)
            {
                // The old parameter is released first, so a failed probe still leaves no parameter
                // set.
                Reset();
                Param = serialConn;
                Connection.SerialConnParamInLock(serialConn);
                try
                {
                    if (await Connection.RunProtocalAsync(Param, IdnProt.Idn) != null)
                    {
                        return true;
                    }
                }
                catch { }
                // Reached when identification returned null or threw; Param is cleared so later
                // calls fail their null check.
                Reset();
            }
            return false;
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            if (Param != null)
                Connection.SerialConnParamOutLock((Param as SerialConnParam)!);
            Param = null;
        }

        /// <summary>
        /// 获取设备识别
        /// </summary>
        public Task<object?> IdnAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                return Task.FromException<object?>(new ArgumentNullException(null, nameof(CheckNotNull)));
            return Connection.RunProtocalAsync(Param, IdnProt.Idn, null, token);
        }

        /// <summary>
        /// 获取设备识别
        /// </summary>
        public bool TryIdn(out object? result, out Exception? ex)
        {
            result = null;
            ex = null;
            if (!CheckNotNull)
                return false;
            return Connection.TryRunProtocalSerialDynamic((Param as SerialConnParam)!, IdnProt.Idn, null, out result, out ex);
        }

        /// <summary>
        /// 设置通道, channel：[0, 24]
        /// </summary>
        /// <param name="channel">功率通道</param>
        /// <param name="token"></param>
        /// <returns>设置结果</returns>
        public async Task<bool> SetChannel(int channel, CancellationToken token = default)
        {
            if (!CheckNotNull)
                throw new ArgumentNullException(null, nameof(CheckNotNull));


            // Example: the device reports 12 and channel is 12, so true is returned with no write.
            // A null reading never matches, so the write proceeds.
            var oldChannel = await Connection.RunProtocalGenAsync<int?>(Param, OsProt.GetChannel, null, token);
            if (oldChannel == channel)
                return true;

            // Valid channels are 0..24; 25 or -1 make the validator return false with an
            // ArgumentOutOfRangeException, though only after the GetChannel read above has run.
            VerifyParams verifyParams = new((out ArgumentException? ex, object[] args) =>
            {
                if (args.Length == 1 && args[0] is int x && x >= 0 && x <= 24)
                {
                    ex = null;
                    return true;
                }
                ex = new ArgumentOutOfRangeException(nameof(args), $"args[0] is channel: from 0 to 24");
                return false;
            });
            return await Connection.RunProtocalGenAsync<bool>(Param, OsProt.SetChannel, verifyParams, token, channel);
        }
    }
}
