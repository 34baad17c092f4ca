using System;
using System.Threading.Tasks;

namespace Garretor.Comms.Accessors
{
    /// <summary>
    /// 设备访问器:位(线圈)与字(寄存器)的读写
    /// </summary>
    public interface IAccessor<TAddress, TEle, TConfig> : IDisposable
    {
        ISignalAccessor<TAddress> SignalAccessor { get; }
        IDataAccessor<TAddress, TEle> DataAccessor { get; }
        /// <summary>
        /// 是否已成功打开
        /// </summary>
        bool OpendSucceed { get; }
    }

    /// <summary>
    /// 位访问器. A Force write keeps its write while the device is in a manual task.
    /// </summary>
    public interface ISignalAccessor<TAddress>
    {
        ExecuteResult WriteBool(TAddress address, bool value, bool immediate = false);
        Task<ExecuteResult> WriteBoolAsync(TAddress address, bool value, bool immediate = false);
        ExecuteResult WriteBoolForce(TAddress address, bool value);
        Task<ExecuteResult> WriteBoolForceAsync(TAddress address, bool value);
        ExecuteResult<bool> ReadBool(TAddress address, bool immediate = false);
    }

    /// <summary>
    /// 字访问器
    /// </summary>
    public interface IDataAccessor<TAddress, TEle>
    {
        ExecuteResult<TEle[]> ReadArray(TAddress address, int count, bool immediate = false);
        ExecuteResult WriteArray(TAddress address, TEle[] values, bool immediate = false);
        /// <summary>
        /// Writes value into count words from address on.
        /// </summary>
        ExecuteResult Reset(TAddress address, int count, TEle value, bool immediate);
    }
}
