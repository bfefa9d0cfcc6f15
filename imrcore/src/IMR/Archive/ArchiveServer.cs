/*
 * Builds the archive pipeline: the constructor loads alarm settings from config.json beside the
 * executable, then creates a protocol-variable handler and an alarm-variable handler from the
 * database and the variable service. A timer callback then drives archiving on each tick, using
 * the shared static sample dictionary and tick counter. Each tick runs the protocol first-level
 * queue step, then the alarm step when the counter is a multiple of the configured slot, and
 * finally the second-level queue and archive step.
 */
namespace IMR.Archive
{
    using client;
    using IMR.Service;
    using Ixvino.IMR;
    using Ixvino.IMR.Core;
    using Ixvino.IMR.Database;
    using Ixvino.IMR.Helper;
    using Ixvino.IMR.Model;
    using Ixvino.IMR.Protocol;
    using Dapper;
    using System;
    using System.IO;
    using System.Collections.Concurrent;

    public class ArchiveServer
    {
        //数据库运行时服务采集存储内存的数据量（与定时器绑定）
        public static int MemoryMappedFileQueueLength = 60 * 60 * 2;

        /// <summary>
        /// 报警数据的内存队列最大存储条数
        /// </summary>
        public static int AlarmVariableQueueLength = 1000;

        /// <summary>
        /// 配置检查报警数据的时间间隔（与定时器绑定）
        /// </summary>
        public static int AlarmTiggerTimeSlot = 1;

        /// <summary>
        /// 配置检查报警数据时，对报警类型数据批量存储的量
        /// </summary>
        public static int AlarmBatchArchiveCount = 10;

        /// <summary>
        /// 一级内存队列最大存储条数
        /// </summary>
        public const int FirstLevelQueueLength = 60 * 60 * 2;

        /// <summary>
        /// 采集数据队列
        /// </summary>
        public static ConcurrentDictionary<string, PData> AllPdata = null;

        /// <summary>
        /// Counts timer ticks across all instances; it starts at zero and is incremented before
        /// use, so the first tick is 1.
        /// </summary>
        private static long TimerCounter = 0;

        private IMR.Service.VariableService VariableService = null;

        public AlarmVariableAchiveHandler AlarmVariableAchiveHandler = null;
        public ProtocolVariableArchiveHandler ProtocolVariableArchiveHandler = null;

        private static KR_DB ArchiveDB = null;


        public ArchiveServer(KR_DB archiveDB, VariableService variableService, ConcurrentDictionary<string, PData> allPdata)
        {
            VariableService = variableService;
            ArchiveDB = archiveDB;
            // The sample dictionary and database are static, so constructing another server
            // replaces them for every caller of the timer callback.
            AllPdata = allPdata;

            InitConfig();
            Init();
        }

        private void Init()
        {
            var allProtocolVariables = VariableService.GetProtocolVariableGroupByChannel();
            var allAlarmVariables = VariableService.GetVariableByGroup(KR_VARIABLE_SVARCATEGORY.Alarm, 1000);


            ProtocolVariableArchiveHandler = new ProtocolVariableArchiveHandler(ArchiveDB, allProtocolVariables, MemoryMappedFileQueueLength, VariableService);


            AlarmVariableAchiveHandler = new AlarmVariableAchiveHandler(ArchiveDB, allAlarmVariables);
        }

        private void InitConfig()
        {
            // The config is read as dynamic; an absent property yields null, and the default in
            // the ternary is used instead.
            var config = Ixvino.IMR.JsonHelper.ReadJsonToModel<dynamic>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));

            ArchiveServer.AlarmVariableQueueLength = config.AlarmVariableInMemory != null ? config.AlarmVariableInMemory : 100;

            ArchiveServer.AlarmTiggerTimeSlot = config.AlarmTiggerTimeSlot != null ? config.AlarmTiggerTimeSlot : 1;
        }

        public static void ArchiveTimeTrigger(Object state)
        {
            TimerCounter++;

            var timestamp = ((DateTimeOffset)state).ToUnixTimeMilliseconds();

            ProtocolVariableArchiveHandler.HandleProtocolVariableFirstLevelQueue(TimerCounter, timestamp, AllPdata, FirstLevelQueueLength);

            // The slot must be positive: with 1 the alarm step runs every tick, with 5 it runs on
            // ticks 5, 10, 15.
            if (TimerCounter % AlarmTiggerTimeSlot == 0)
            {
                AlarmVariableAchiveHandler.HandleAlarmVariable(AllPdata, AlarmVariableQueueLength, AlarmBatchArchiveCount);
            }

            ProtocolVariableArchiveHandler.SecondLevelQueueAndArchive();
        }
    }
}
