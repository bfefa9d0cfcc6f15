/*
 * Results returned by device requests. Success is set only by the Ok factories, while the message
 * constructor marks a failure. The generic forms add one or two payloads.
 */
namespace Ixvino.IMR.DataService
{
    /// <summary>
    /// 一次设备请求的结果：IsSuccess，失败时带消息和错误码
    /// </summary>
    public class OperateResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public int ErrorCode { get; set; }

        public OperateResult()
        {
        }

        public OperateResult(string message)
        {
            Message = message;
            // Every failure built from a message carries code 10000, and IsSuccess stays false.
            ErrorCode = 10000;
        }

        public static OperateResult Ok()
        {
            return new OperateResult { IsSuccess = true };
        }
    }

    /// <summary>
    /// 带一个结果内容的请求结果
    /// </summary>
    public class OperateResult<T> : OperateResult
    {
        public T Content { get; set; }

        public OperateResult()
        {
        }

        public OperateResult(string message) : base(message)
        {
        }

        /// <summary>
        /// Sets both IsSuccess and Content; a result built with the parameterless constructor keeps
        /// IsSuccess false.
        /// </summary>
        public static OperateResult<T> Ok(T content)
        {
            return new OperateResult<T> { IsSuccess = true, Content = content };
        }
    }

    /// <summary>
    /// 带两个结果内容的请求结果
    /// </summary>
    public class OperateResult<T1, T2> : OperateResult
    {
        public T1 Content1 { get; set; }
        public T2 Content2 { get; set; }
    }
}
