using System;

namespace Ixvino.IMR.Protocol
{
    public enum OPCServerConnectionType
    {
        /// <summary>
        /// 一般为.dll
        /// </summary>
        InProc = 1,
        /// <summary>
        /// 一般为.exe
        /// </summary>
        Local = 4,
        /// <summary>
        /// 一般为COM地址
        /// </summary>
        Any = 21
    }

    public enum OPCGroupUpdateMode
    {
        /// <summary>
        /// 通过异步方式接收更新
        /// </summary>
        Exception = 0,
        /// <summary>
        /// 通过同步方式接收更新
        /// </summary>
        Poll = 1,
    }
    
}
