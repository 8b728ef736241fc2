/*
 * Reads optical power from a serially connected meter through the shared Connection helper.
 * SetConnParam must succeed first: it releases any earlier parameter, registers the new one and
 * keeps it only when an identification query answers. GetPowerAsync sets the wavelength and
 * confirms it by reading it back, selects the measure mode, then reads power. The wavelength and
 * power steps are each retried up to three times with exceptions swallowed. Every command carries
 * only the wavelength or no argument, with a 20 ms pause after each wavelength or power transfer.
 */
using GLibV2.IO;
using GLibV2.Protocals;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using StdProts = GLibV2.Protocals.Prot_EnvStd_OLP55;

namespace GLibV2.Device
{
    /// <summary>
    /// OLP-55-GU-20-SD 功率设备
    /// </summary>
    public sealed class Env_Std_OLP55 : IEnv_Std
    {
        /// <summary>
        /// 串口参数(从外部赋值,不会对外部进行修改)
        /// </summary>
        public ConnParam? Param { get; private set; }

        /// <summary>
        /// A new protocol object is built on every access of StdProt or IdnProt.
        /// </summary>
        public IProt_EnvStd StdProt => new StdProts();

        /// <summary>
        /// 设备IDN协议
        /// </summary>
        public IProt IdnProt => StdProt;

        /// <summary>
        /// 参数不为空
        /// </summary>
        [MemberNotNullWhen(true, nameof(Param))]
        public bool CheckNotNull => Param != null;

        /// <summary>
        /// Guard for the public methods: throws ArgumentNullException while Param is null.
        /// </summary>
        private void Check(string methodName = "")
        {
            if (!CheckNotNull)
                throw new ArgumentNullException("SerialConnParam", "need excute SetConnParam successfully first.");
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
            // Any non-serial ConnParam returns false and leaves Param as it was.
            if (serialConnParam is SerialConnParam serialConn)
            {
                // The old parameter is released first, so a failed probe leaves the instance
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

            // Missing entries default to 0, so an empty extra_args does not throw here.
            var slot = extra_args.ElementAtOrDefault(0);
            var channel = extra_args.ElementAtOrDefault(1);

            int? wave = null;
            // Example with 1310: a read-back of 1550 starts another attempt; after three
            // mismatches or exceptions the method returns null.
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    await Connection.RunProtocalGenAsync<bool>(Param, StdProt.SetWavelength, default, token, wavelength);
                    await Task.Delay(20); //设置波长后添加延时
                    wave = await Connection.RunProtocalGenAsync<int?>(Param, StdProt.GetWavelength, default, token);
                    await Task.Delay(20);//读取波长后添加延时
                    if (wave == wavelength)
                        break;
                }
                catch { }
            }

            if (wave != wavelength)
                return null;

            // This call sits outside any try, so its exceptions reach the caller. The cast
            // requires StdProt to be the concrete Prot_EnvStd_OLP55.
            await Connection.RunProtocalGenAsync<bool>(Param, ((StdProts)StdProt).SetMeasureMode, default, token);

            float? power = null;
            // The 20 ms pause follows every read, including the successful one, and does not take
            // the token.
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    power = await Connection.RunProtocalGenAsync<float?>(Param, StdProt.GetPower, default, token);
                    await Task.Delay(20);//读取POWER后添加延时
                    if (power != null)
                        break;
                }
                catch { }
            }
            if (power == null)
                return null;

            return power;
        }
    }
}
