namespace Ixvino.IMR
{
    /// <summary>
	/// 时间枚举类
	/// </summary>
    public enum TimeType
    {
        /// <summary>
        /// 年
        /// </summary>
        year,
        /// <summary>
        /// 月
        /// </summary>
        month,
        /// <summary>
        ///日
        /// </summary>
        day,
        /// <summary>
        /// 小时
        /// </summary>
        hour,
        /// <summary>
        /// 分钟
        /// </summary>
        minute,
        /// <summary>
        /// 年月日时分钟
        /// </summary>
        all,
        /// <summary>
        /// 不分组，原始数据
        /// </summary>
        NONE
    }

}
