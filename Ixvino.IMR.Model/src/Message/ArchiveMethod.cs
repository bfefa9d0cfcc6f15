/*
 * Names the archive and alarm-record query kinds, numbered from 1, with aliases.
 */
namespace Ixvino.IMR.Model.Message
{
    public enum ArchiveMethod
    {
        归档数据查询=1, 
        报警记录查询=2,
        报警记录查询按时间段=3,
        Archive = 归档数据查询, MONGO = 归档数据查询, Alarm = 报警记录查询, ALARM = 报警记录查询
    }
}
