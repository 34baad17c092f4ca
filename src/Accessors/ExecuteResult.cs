namespace Garretor.Comms.Accessors
{
    /// <summary>
    /// 执行结果代码
    /// </summary>
    public enum ExecuteCode
    {
        Success,
        Error,
        WriteFailed,
        /// <summary>
        /// EventAck did not come on within TimoutEventAckOn.
        /// </summary>
        ErrorHandshakeT1Timeout,
        /// <summary>
        /// The accessor is open but the remote's heartbeat is lost.
        /// </summary>
        CommOffline,
        AccessorClosed,
    }

    /// <summary>
    /// 执行结果
    /// </summary>
    public class ExecuteResult
    {
        public ExecuteCode Code { get; set; }

        public ExecuteResult(ExecuteCode code)
        {
            Code = code;
        }
    }

    /// <summary>
    /// 带返回值的执行结果
    /// </summary>
    public class ExecuteResult<T> : ExecuteResult
    {
        public T Result { get; set; }

        public ExecuteResult(ExecuteCode code) : base(code)
        {
        }

        public ExecuteResult(ExecuteCode code, T result) : base(code)
        {
            Result = result;
        }

        /// <summary>
        /// Keeps the code of another result; the value is left default.
        /// </summary>
        public ExecuteResult(ExecuteResult result) : base(result.Code)
        {
        }
    }
}
