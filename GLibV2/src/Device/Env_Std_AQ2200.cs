/*
 * Reads optical power from a TCP-connected meter addressed by slot and channel through the shared
 * Connection helper. SetConnParam must succeed first, and its probe treats a false identification
 * result as failure. GetPowerAsync sets the wavelength and confirms it by reading it back. It then
 * puts the slot and channel into continuous measurement and reads power. Afterwards it starts
 * continuous measurement again without waiting. Each device step is tried up to three times with
 * exceptions swallowed, and a step that never succeeds makes the result null.
 */
using GLibV2.IO;
using GLibV2.Protocals;
using System;
using System.Threading;
using System.Threading.Tasks;
using StdProts = GLibV2.Protocals.Prot_EnvStd_AQ2200;

namespace GLibV2.Device
{
    public sealed class Env_Std_AQ2200 : IEnv_Std
    {
        /// <summary>
        /// 串口参数(从外部赋值,不会对外部进行修改)
        /// </summary>
        public ConnParam? Param { get; private set; }

        /// <summary>
        /// A new protocol object is created on every access of StdProt or IdnProt.
        /// </summary>
        public IProt_EnvStd StdProt => new StdProts();

        /// <summary>
        /// 设备IDN协议
        /// </summary>
        public IProt IdnProt => StdProt;

        /// <summary>
        /// 参数不为空
        /// </summary>
        public bool CheckNotNull => Param != null;

        /// <summary>
        /// Guard for the public methods: throws ArgumentNullException while Param is null.
        /// </summary>
        private void Check(string methodName = "")
        {
            if (!CheckNotNull)
                throw new ArgumentNullException("TcpConnParam", "need excute SetConnParam successfully first.");
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            if (Param != null)
                Connection.TcpConnParamOutLock((Param as TcpConnParam)!);
            Param = null;
        }

        /// <summary>
        /// 修改以太网连接参数
        /// </summary>
        /// <param name="tcpConnParam"></param>
        /// <returns>是否成功</returns>
        public async Task<bool> SetConnParam(ConnParam tcpConnParam)
        {
            // Only a TcpConnParam is accepted; anything else returns false and keeps Param.
            if (tcpConnParam is TcpConnParam tcpConn)
            {
                Reset();
                Param = tcpConn;
                Connection.TcpConnParamInLock(tcpConn);

                try
                {
                    var ret = await Connection.RunProtocalAsync(Param, StdProt.Idn);
                    // Example: ret false falls through to Reset and returns false; true or any
                    // other non-null value, such as a string, is success; null or an exception
                    // also ends in Reset.
                    if (ret != null)
                    {
                        if (ret is bool b)
                        {
                            if (b)
                                return true;
                            else
                            { }
                        }
                        else
                            return true;
                    }
                }
                catch { }
                Reset();
            }
            return false;
        }

        /// <summary>
        /// 获取设备识别
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public Task<object?> IdnAsync(CancellationToken token = default)
        {
            Check();
            return Connection.RunProtocalAsync(Param, IdnProt.Idn, null, token);
        }

        public bool TryIdn(out object? result, out Exception? ex)
        {
            result = null;
            ex = null;
            if (!CheckNotNull)
                return false;
            return true;
        }

        /// <summary>
        /// 获取功率
        /// </summary>
        /// <param name="wavelength">波长(单位 nm)</param>
        /// <param name="extra_args">额外参数(slot,channel)不是设备特有功能可忽略</param>
        /// <param name="token"></param>
        /// <returns>功率</returns>
        public async Task<float?> GetPowerAsync(int wavelength, CancellationToken token = default, params int[] extra_args)
        {
            Check();

            // At least two extra arguments are needed, slot then channel; fewer throw
            // IndexOutOfRangeException before any command is sent.
            var slot = extra_args[0];
            var channel = extra_args[1];

            int? wave = null;

            // Example with 1550: a read-back of 1310 starts another attempt; three mismatches or
            // exceptions leave wave unequal and the method returns null.
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    await Connection.RunProtocalGenAsync<bool>(Param, StdProt.SetWavelength, default, token, slot, channel, wavelength);
                    // This 20 ms pause does not take the token; only the protocol calls see
                    // cancellation.
                    await Task.Delay(20);
                    wave = await Connection.RunProtocalGenAsync<int?>(Param, StdProt.GetWavelength, default, token, slot, channel);
                    if (wave == wavelength)
                        break;
                }
                catch { }
            }

            if (wave != wavelength)
                return null;

            // If continuous measurement is not confirmed within its three attempts, no power read
            // is made.
            if (!await SetContinuousMeasureAsync(token, slot, channel))
                return null;

            float? power = null;
            // A null reading or an exception counts as a failed attempt.
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    power = await Connection.RunProtocalGenAsync<float?>(Param, StdProt.GetPower, default, token, slot, channel);
                    if (power != null)
                        break;
                }
                catch { }
            }
            if (power == null)
                return null;

            //数据已经读取
            _ = SetContinuousMeasureAsync(token, slot, channel);
            return power;
        }

        /// <summary>
        /// 设置功率低频连续测量模式
        /// </summary>
        /// <param name="extra_args">额外参数(slot,channel)不是设备特有功能可忽略</param>
        /// <param name="token"></param>
        /// <returns>设置状态</returns>
        private async Task<bool> SetContinuousMeasureAsync(CancellationToken token = default, params int[] extra_args)
        {
            Check();
            var slot = extra_args[0];
            var channel = extra_args[1];

            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    // The cast requires StdProt to implement IProt_EnvStd_AQ; otherwise the
                    // InvalidCastException is swallowed on each attempt and the method ends with
                    // false.
                    await Connection.RunProtocalGenAsync<bool>(Param, ((IProt_EnvStd_AQ)StdProt).SetContinuousMeasure, default, token, slot, channel);
                    await Task.Delay(20);
                    // Success needs CheckContinuousMeasure to report true; false retries after the
                    // next set.
                    var res = await Connection.RunProtocalGenAsync<bool>(Param, ((IProt_EnvStd_AQ)StdProt).CheckContinuousMeasure, default, token, slot, channel);
                    if (res == true)
                        return true;
                }
                catch { }
            }

            return false;
        }
    }
}
