using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Heartbeats;
using Garretor.Comms.Serializations;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// 无交互通讯器:直接读写设备数据,不做握手
    /// </summary>
    public class DefaultNoInteractionCommunicator<TAddress, TEle, TConfig> : IDisposable
        where TEle : Enum
        where TConfig : CommunicatorConfig<TAddress>, new()
    {
        protected readonly ILogger _logger;
        protected readonly SerializationFactory<TEle> _serializationFactory;

        /// <summary>
        /// 通讯配置
        /// </summary>
        public TConfig Config { get; }
        public IAccessor<TAddress, TEle, TConfig> Accessor { get; }
        public IHeart Heart { get; }

        /// <summary>
        /// 通讯是否工作
        /// </summary>
        public bool IsEnable { get; protected set; }
        /// <summary>
        /// 扫描是否运行
        /// </summary>
        public bool IsRun { get; protected set; }

        public DefaultNoInteractionCommunicator(TConfig config, IAccessor<TAddress, TEle, TConfig> accessor, SerializationFactory<TEle> serializationFactory, ILogger logger, IHeart heart = null)
        {
            Config = Check.NotNull(config, nameof(config));
            // TimingSetting is required because handshakes fall back on it when no timing is
            // given.
            Check.NotNull(config.TimingSetting, nameof(config.TimingSetting));
            Accessor = Check.NotNull(accessor, nameof(accessor));
            _serializationFactory = Check.NotNull(serializationFactory, nameof(serializationFactory));
            _logger = Check.NotNull(logger, nameof(logger));
            // May be null here; the handshake communicator requires it only when the heartbeat is
            // enabled.
            Heart = heart;
        }

        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            IsEnable = true;
            return Task.CompletedTask;
        }

        public virtual Task StopAsync(CancellationToken cancellationToken)
        {
            IsEnable = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// 写入数据,返回写入的字数
        /// </summary>
        public ExecuteResult<int> SetData(TAddress address, object value, Type type)
        {
            // Throws NotSupportedException for types other than short, int, float and DynamicData.
            var eles = _serializationFactory.Serialize(value, type);
            var result = Accessor.DataAccessor.WriteArray(address, eles, true);
            // The word count is returned even when the write fails.
            return new ExecuteResult<int>(result.Code, eles.Length);
        }

        /// <summary>
        /// 读取数据;地址没有值时成功且没有值
        /// </summary>
        public ExecuteResult<T> GetData<T>(Address<TAddress> address)
        {
            var result = GetData(address, typeof(T));
            // The result code is kept even when the value is not a T; in that case the value is
            // default.
            return new ExecuteResult<T>(result.Code, result.Result is T value ? value : default);
        }

        public ExecuteResult<object> GetData(Address<TAddress> address, Type type)
        {
            // A null or empty address succeeds without reading and carries no value.
            if (address?.HasValue != true)
            {
                return new ExecuteResult<object>(ExecuteCode.Success);
            }
            // For example, int and float read 2 words. DynamicData reads 0 words and yields an
            // empty DynamicData.
            var (deserializer, count) = _serializationFactory.GetDeserializer(type);
            var read = GetEles(address.Value, count, true);
            if (read.Code != ExecuteCode.Success)
            {
                return new ExecuteResult<object>(read.Code);
            }
            return deserializer.TryDeserialize(read.Result, type, out var value)
                ? new ExecuteResult<object>(ExecuteCode.Success, value)
                : new ExecuteResult<object>(ExecuteCode.Error);
        }

        public ExecuteResult<TEle[]> GetEles(TAddress address, int count, bool immediate) => Accessor.DataAccessor.ReadArray(address, count, immediate);

        public virtual void Dispose()
        {
            // The scan loop stops at its next check, while the accessor is disposed right away.
            IsRun = false;
            Accessor.Dispose();
        }
    }
}
