/*
 * Controls a two-channel programmable power supply over a serial link through the shared
 * Connection helper. SetConnParam must succeed first: it releases any earlier parameter, registers
 * the new serial one and keeps it only when an identification query answers. After that the
 * instance switches the supply between local and remote mode and reads output current and voltage
 * for channel 1 or 2. Every command comes from PowerSupplyProt and runs against Param; each public
 * operation except TryIdn fails with ArgumentNullException while Param is null.
 */
using GLibV2.IO;
using GLibV2.Protocals;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;

namespace GLibV2.Device 
{
    /// <summary>
    /// GPD -X303S  程控电源
    /// </summary>
    public sealed class Env_PowerSupply_GPD_X303S : IEnv_PowerSupply
    {
        /// <summary>
        /// 串口参数(从外部赋值,不会对外部进行修改)
        /// </summary>
        public ConnParam? Param { get; private set; }

        /// <summary>
        /// Identification uses the same protocol type as the power-supply commands.
        /// </summary>
        public IProt IdnProt => PowerSupplyProt;

        /// <summary>
        /// A new Prot_PowerSupply_GPDX303S is built on every read of this property, so no protocol
        /// state carries over between calls.
        /// </summary>
        public IProt_PowerSupply PowerSupplyProt => new Prot_PowerSupply_GPDX303S();

        /// <summary>
        /// 参数不为空
        /// </summary>
        [MemberNotNullWhen(true, nameof(Param))]
        public bool CheckNotNull => Param != null;

        /// <summary>
        /// 获取设备识别
        /// </summary>
        /// <returns></returns>
        public Task<object?> IdnAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                return Task.FromException<object?>(new ArgumentNullException(null, nameof(CheckNotNull)));
            return Connection.RunProtocalAsync(Param, IdnProt.Idn, null, token);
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
        /// 修改串口参数
        /// </summary>
        /// <param name="serialConnParam"></param>
        /// <returns>是否成功</returns>
        public async Task<bool> SetConnParam(ConnParam serialConnParam)
        {
            // A ConnParam of any other type returns false without touching the current Param.
            if (serialConnParam is SerialConnParam serialConn)
            {
                // Releasing the old parameter first means a failed probe leaves the instance
                // unconfigured.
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
                // Reached when identification returned null or threw; clearing Param makes later
                // calls fail their null check.
                Reset();
            }
            return false;
        }

        /// <summary>
        /// 获取设备识别
        /// </summary>
        public bool TryIdn(out object? result, out Exception? ex)
        {
            result = null;
            ex = null;
            // Without Param this returns false with both outs null; otherwise result and ex come
            // from TryRunProtocalSerialDynamic.
            if (!CheckNotNull)
                return false;
            return Connection.TryRunProtocalSerialDynamic((Param as SerialConnParam)!, IdnProt.Idn, null, out result, out ex);
        }

        /// <summary>
        /// 本地模式
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<bool> LocalModeAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                throw new ArgumentNullException(null, nameof(CheckNotNull));

            // The command takes no arguments, so no validator is passed.
            return await Connection.RunProtocalGenAsync<bool>(Param, PowerSupplyProt.LocalMode, null, token);
        }

        /// <summary>
        /// 远程模式
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<bool> RemoteModeAsync(CancellationToken token = default)
        {
            if (!CheckNotNull)
                throw new ArgumentNullException(null, nameof(CheckNotNull));

            // Same pattern as LocalModeAsync, using the RemoteMode command.
            return await Connection.RunProtocalGenAsync<bool>(Param, PowerSupplyProt.RemoteMode, null, token);
        }

        /// <summary>
        /// 输出电流查询
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<double?> OutCurrentAsync(int channel, CancellationToken token = default)
        {
            if (!CheckNotNull)
                throw new ArgumentNullException(null, nameof(CheckNotNull));

            // Channel must be 1 or 2; 0 or 3 make the validator return false with an
            // ArgumentOutOfRangeException. The reading itself may come back null.
            VerifyParams verifyParams = new((out ArgumentException? ex, object[] args) =>
            {
                if (args.Length == 1 && args[0] is int x && x >= 1 && x <= 2)
                {
                    ex = null;
                    return true;
                }
                ex = new ArgumentOutOfRangeException(nameof(args), $"args[0] is channel: from 1 to 2");
                return false;
            });
            return await Connection.RunProtocalGenAsync<double?>(Param, PowerSupplyProt.OutCurrent, verifyParams, token, channel);
        }

        /// <summary>
        /// 输出电压查询
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<double?> OutVoltAsync(int channel, CancellationToken token = default)
        {
            if (!CheckNotNull)
                throw new ArgumentNullException(null, nameof(CheckNotNull));

            // Same 1..2 channel rule as OutCurrentAsync.
            VerifyParams verifyParams = new((out ArgumentException? ex, object[] args) =>
            {
                if (args.Length == 1 && args[0] is int x && x >= 1 && x <= 2)
                {
                    ex = null;
                    return true;
                }
                ex = new ArgumentOutOfRangeException(nameof(args), $"args[0] is channel: from 1 to 2");
                return false;
            });

            return await Connection.RunProtocalGenAsync<double?>(Param, PowerSupplyProt.OutVolt, verifyParams, token, channel);
        }

    }
}
