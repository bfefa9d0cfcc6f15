/*
 * Runs a callback with a fixed state object over and over on a background task, first waiting out
 * an optional start delay. Each pass trims its sleep by the time elapsed since the last scheduled
 * tick, so a slow callback shortens the next wait. Start creates the loop, which runs while the
 * shared startup flag is true. Stop and Dispose clear that flag and then block until the loop has
 * ended.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvino.IMR
{
    public class TimerHelper : IDisposable
    {
        /// <summary>
        /// Holds the scheduled time of the current tick; it moves forward by exactly one period per
        /// pass, not to the actual current time.
        /// </summary>
        DateTime internalClock;//自己内部计时器
        TimeSpan dueTime { get; set; } //表示在开始调用callback之前延迟的时间量
        TimeSpan period { get; set; }//调用callback的时间间隔
        TimerCallback timerCallback;//当前委托
        /// <summary>
        /// Set by Start and cleared by Stop or Dispose; the loop reads it only at the top of each
        /// pass.
        /// </summary>
        bool startup;
        object state;
        bool _disposed;
        Task TimerTask;
        /// <summary>
        /// 构造函数,使用毫秒
        /// </summary>
        /// <param name="timerCallbacks">回调方法</param>
        /// <param name="dueTime">预启动时间量(毫秒)</param>
        /// <param name="period">循环间隔(毫秒)</param> 
        public TimerHelper(TimerCallback timerCallbacks, object state, int dueTime, int period)
        {
            timerCallback = timerCallbacks;
            this.state = state;
            this.dueTime = new TimeSpan(0, 0, 0, 0, dueTime);
            this.period = new TimeSpan(0, 0, 0, 0, period);
        }
        /// <summary>
        /// 构造函数,使用毫秒
        /// </summary>
        /// <param name="timerCallbacks">回调方法</param>
        /// <param name="dueTime">预启动时间量(毫秒)</param>
        /// <param name="period">循环间隔(毫秒)</param>
        public TimerHelper(TimerCallback timerCallbacks, object state, long dueTime, long period)
        {
            this.timerCallback = timerCallbacks;
            this.state = state;
            this.dueTime = new TimeSpan(dueTime  * TimeSpan.TicksPerMillisecond);
            this.period = new TimeSpan(period * TimeSpan.TicksPerMillisecond);
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="timerCallbacks">回调方法</param>
        /// <param name="dueTime">预启动时间量</param>
        /// <param name="period">循环间隔</param>
        public TimerHelper(TimerCallback timerCallbacks, object state, TimeSpan dueTime, TimeSpan period)
        {
            timerCallback = timerCallbacks;
            this.state = state;
            this.dueTime = dueTime;
            this.period = period;
        }
        public void Stop()
        {
            startup = false;
            if (TimerTask == null) return;
            // Returns only after the loop sees the cleared flag, which happens after the current
            // callback and sleep finish, so this can block for up to a full period.
            TimerTask.Wait();
            if (TimerTask.IsCompleted)
            {

            }
        }
        public void Start()
        {
            startup = true;
            TimerTask = new Task(() => {
                if (dueTime.TotalMilliseconds > 0)//0的话说明马上计时
                    Thread.Sleep(dueTime);
                // Rounds the period to whole milliseconds; a period above int.MaxValue
                // milliseconds makes Convert throw.
                var sleepDefault = Convert.ToInt32(period.TotalMilliseconds);
                var sleepTime = sleepDefault;
                var elapsedTime = 0;
                internalClock = DateTime.Now;
                while (startup)
                {
                    elapsedTime = Convert.ToInt32(DateTime.Now.Subtract(internalClock).TotalMilliseconds);//执行 回调方法的时间
                    // Example with a period of 1000: if the previous callback took 200 ms, elapsed
                    // is 200 and the sleep is 800. If elapsed reaches 1000 or more, the sleep
                    // stays 1000 and missed ticks are not made up.
                    sleepTime = elapsedTime < sleepDefault ? sleepDefault - elapsedTime : sleepDefault;
                    timerCallback?.Invoke(state);// 执行
                    Thread.Sleep(sleepTime);
                    internalClock = internalClock.AddMilliseconds(sleepDefault);
                }
            });
            TimerTask.Start();
        }


        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// 析构函数
        /// </summary>
        ~TimerHelper()
        {
            // The finalizer passes false, so it only marks the object disposed and never waits on
            // the task.
            Dispose(false);
        }
        /// <summary>
        /// 释放方法
        /// </summary>
        /// <param Name="disposing"></param>
        protected virtual void Dispose(Boolean disposing)
        {
            if (_disposed) return;

            // Stopping and waiting happen only on an explicit Dispose call.
            if (disposing)
            {
                startup = false;
                if (TimerTask != null)
                {
                    TimerTask.Wait();
                    if (TimerTask.IsCompleted)
                    {

                    }
                }
            }
            _disposed = true;
        }
    }
}
