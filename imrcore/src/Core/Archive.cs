/*
 * Process-wide archiving state: concurrent maps shared between threads, plus a shortcut to the
 * alarm handler's queue of cached alarms.
 */
using System.Collections.Concurrent;
using Ixvino.IMR.Model;
using Ixvino.IMR.Model.Message;

namespace Ixvino.IMR.Core
{
    /// <summary>
    /// 归档共享状态
    /// </summary>
    public static class Archive
    {
        public static ConcurrentDictionary<string, MemoryMappedFileQueues> dicMemoryMappedFile = new ConcurrentDictionary<string, MemoryMappedFileQueues>();

        public static ConcurrentDictionary<string, ConcurrentBag<KR_VARIABLE>> dicVariableGroup = new ConcurrentDictionary<string, ConcurrentBag<KR_VARIABLE>>();

        /// <summary>
        /// Reads the handler's property on every access, so callers work on that same queue rather
        /// than on a copy.
        /// </summary>
        public static ConcurrentQueue<AlarmStruct> AlarmCachedQueue => global::IMR.Archive.AlarmVariableAchiveHandler.AlarmCachedQueue;
    }
}
