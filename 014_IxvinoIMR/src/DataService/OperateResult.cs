namespace Ixvino.IMR.DataService
{
    /// <summary>
    /// Outcome of one request to a device: IsSuccess, and on failure a message and code.
    /// </summary>
    public class OperateResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public int ErrorCode { get; set; }

        public OperateResult() { }
        public OperateResult(string message) { Message = message; ErrorCode = 10000; }
        public static OperateResult Ok() => new OperateResult { IsSuccess = true };
    }

    public class OperateResult<T> : OperateResult
    {
        public T Content { get; set; }

        public OperateResult() { }
        public OperateResult(string message) : base(message) { }
        public static OperateResult<T> Ok(T content) => new OperateResult<T> { IsSuccess = true, Content = content };
    }

    public class OperateResult<T1, T2> : OperateResult
    {
        public T1 Content1 { get; set; }
        public T2 Content2 { get; set; }
    }
}
