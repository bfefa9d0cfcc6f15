/*
 * Declares the enums shared by the model and its messages: database kinds, permission kinds,
 * program triggers and periods, entity status, user roles, variable archiving and data types,
 * folder and page kinds, page events, widget kinds and simulation data kinds. Many enums add alias
 * members that reuse an existing value rather than adding a new one. Enum.Parse accepts any alias
 * and returns the shared value. Turning such a value back into text with ToString may return any
 * one of its names.
 */
using ProtoBuf;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public enum KR_DB_STYPE
    {
        /// <summary>
        /// SQLSERVER is pinned to 0, so the rest run MYSQL 1, SQLITE 2, MONGODB 3 and ORACLE 4, and
        /// an unset field reads as SQLSERVER.
        /// </summary>
        SQLSERVER=0,

        MYSQL,

        SQLITE,

        MONGODB,

        ORACLE,

        // 其他文件中的写法
        SqlServer = SQLSERVER, SQlServer = SQLSERVER, MySql = MYSQL, SQLite = SQLITE, Sqlite = SQLITE, MongoDB = MONGODB, MONGO = MONGODB, _3_ = MONGODB, Oracle = ORACLE
    }


    [ProtoContract]
    public enum KR_POWER_STYPE
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 of an unset field matches no named member.
        /// </summary>
        节点=1,
        页面=2,
        混合=3,
        按钮=4
    }


    [ProtoContract]
    public enum KR_POWER_SGATEGORY
    {
        组织管理权限=1,
        项目管理权限=2,
        自定义权限=3,
        /// <summary>
        /// A second name for value 3, not a fourth category.
        /// </summary>
        编辑工具=自定义权限
    }


    [ProtoContract]
    public enum KR_PROG_SCONDITIONTIME
    {
        立即=0,
        延时x秒=1,
        固定值=2
    }

    [ProtoContract]
    public enum KR_PROG_SCONDITIONTYPE
    {
        时间=0,
        变量=1

    }


    [ProtoContract]
    public enum KR_PROG_SPERIODTYPE
    {
        /// <summary>
        /// Implicit values run from 0 to 3. The aliases on the following line add names, not
        /// values, so (KR_PROG_SPERIODTYPE)1 is both 天 and Hour.
        /// </summary>
        小时,
        天,
        周,
        月,

        // 调度代码中的写法：按小时、天、周、月执行
        Min = 小时, Hour = 天, Day = 周, Week = 月
    }


    [ProtoContract]
    public enum KR_PROG_STYPE
    {
        无 = 0,
        条件=1,
        周期=2,
        轮询=3,
        /// <summary>
        /// Members after 轮询=3 continue implicitly: JavaScript 4, CSharpScriptNone 5,
        /// CSharpScriptCondition 6, CSharpScriptPeriod 7, CSharpScriptPolling 8 and 数据页面 9, so
        /// inserting a member here shifts every later value.
        /// </summary>
        JavaScript,
        CSharpScriptNone,
        CSharpScriptCondition,
        CSharpScriptPeriod,
        CSharpScriptPolling,
        数据页面,

        // 其他文件中的写法
        UseLib = JavaScript, FILE_TIME_TRIGGER_SCRIPT = CSharpScriptPeriod, ITEM_TIME_TRIGGER_SCRIPT = CSharpScriptPolling,
        ITEM_TRIGGER_SCRIPT = CSharpScriptCondition, FILE_TRIGGER_SCRIPT = CSharpScriptNone
    }





    [ProtoContract]
    public enum KR_UPPER_ENTITY_STATUS
    {
        /// <summary>
        /// Starts at 1, so 0 is not a named status.
        /// </summary>
        待激活=1,
        正常=2,
        异常=3,
        停用=4,
        待延期=5,

        // 其他文件中的写法
        UNACTIVATED = 待激活, Unactivated = 待激活, LIMITEDPERIOD = 正常, Activated = 正常, Valid = 正常, EXCEPTION = 异常, DISABLED = 停用, EXPIRE = 待延期
    }




    [ProtoContract]
    public enum KR_USER_STYPE
    {
        智雨管理员=0,
        智雨运维人员=1,
        公司管理员=2,
        项目管理员=3,
        项目开发人员=4,
        项目浏览人员=5,

        // 其他文件中的写法
        PTGLY = 智雨管理员, ADMIN = 智雨管理员, 系统管理员 = 智雨管理员, administrator = 智雨管理员, IMR = 智雨运维人员, ADMIN_SHADOW = 智雨运维人员, 监控 = 智雨运维人员,
        LxUser = 公司管理员, UPPER = 项目管理员, developer = 智雨管理员, 用户 = 项目浏览人员
    }

    [ProtoContract]
    public enum KR_VARIABLE_SARCHIVEMODE
    {
        /// <summary>
        /// 实时 is 0 and 累计 is 1; REAL and ACC are other names for the same two values.
        /// </summary>
        实时,
        累计,
        REAL = 实时, ACC = 累计
    }

    [ProtoContract]
    public enum KR_VARIABLE_SARCHIVEPERIOD_TYPE
    {
        秒 = 0,
        分钟,
        小时,
        S = 秒, SECOND = 秒, SEC = 秒, M = 分钟, MINUTE = 分钟, MIN = 分钟, H = 小时, HOUR = 小时
    }

    [ProtoContract]
    public enum KR_VARIABLE_SVARTYPE
    {
        /// <summary>
        /// WORD through BYTE take 0 to 12 in declaration order, and 错误性质 98 and NONE 99 leave 13 to
        /// 97 unnamed.
        /// </summary>
        WORD,
        DWORD,
        FLOAT,
        IEEE754,
        DATE,
        STRING,
        BOOL,
        DOUBLE,
        SHORT,
        INT,
        ULONG,
        LONG,
        BYTE,
        错误性质 = 98,
        NONE = 99,

        // 其他文件中的写法
        bool变量 = BOOL, String = STRING, byte变量 = BYTE, 整数 = INT, 四字节实数 = FLOAT, 时间 = DATE, CHAR = STRING
    }

    [ProtoContract]
    public enum KR_VARIABLE_SVARCATEGORY
    {
        /// <summary>
        /// 协议变量 is 1, 内部变量 2 and 报警变量 3, and 0 is named only by EnumSystem and Variable, which is
        /// also the value of an unset field.
        /// </summary>
        协议变量=1,
        内部变量,

        报警变量,

        // 其他文件中的写法；EnumSystem、Variable 不是任何一类变量，只用来排除
        _1_ = 协议变量, _2_ = 内部变量, _3_ = 报警变量, EnumDevice = 协议变量, EnumValueFolder = 内部变量, Alarm = 报警变量, ALARM = 报警变量, 报警 = 报警变量,
        EnumSystem = 0, Variable = 0
    }


    [ProtoContract]
    public enum FOLDER_STYPE
    {
        /// <summary>
        /// Values 0 to 6 in order; PAGE, ALARM_VARIABLE and RUNNING_VARIABLE reuse 1, 5 and 6.
        /// </summary>
        变量,
        页面,
        程序,
        数据库,
        协议变量,
        报警变量,
        内部变量,
        PAGE = 页面, ALARM_VARIABLE = 报警变量, RUNNING_VARIABLE = 内部变量
    }




    [ProtoContract]
    public enum KR_PAGE_SPAGETYPE {
       
            /// <summary>
            /// HTML 0 and JSON 1 are implicit, NEWPAGE is pinned to 3 and MOBILEPAGE follows at 4,
            /// so 2 has no name, and INDEX shares HTML's 0.
            /// </summary>
            HTML ,
            JSON, 
      
            NEWPAGE=3, 
         
            MOBILEPAGE,
        INDEX = HTML
    }

    [ProtoContract]
    public enum KR_PAGE_EVENT_STYPE
    {
            /// <summary>
            /// Values count up from CLICK 0 in declaration order, so reordering members changes
            /// their numbers; the four aliases at the end share existing values.
            /// </summary>
            CLICK ,
           VALUECHANGE,
        LOADED ,
    
             INPUTVALUECHANGEEVENT,
           FOCUSEVENT ,
    
             FORMINPUTEVENT ,
          INPUTEVENT  ,
    
             SELECTEVENT ,
     
            SUBMITEVENT ,
     
             KEYDOWNEVENT ,
        KEYPRESSEVENT  ,
    
             KEYUPEVENT ,
    
             DOUBLECLICKEVENT ,
    
             ONDRAGEEVENT   ,
    
             ONDRAGENDEVENT  ,
    
             ONDRAGENTEREVENT ,
    
             MOUSEDOWNEVENT  ,
    
             MOUSEMOVEEVENT  ,
    
             MOUSEOUTEVENT  ,
    
             MOUSEOVEREVENT   ,
    
             MOUSEUPEVENT  ,
    
             MOUSEWHEELEVENT ,
    
             SRCOLLEVENT,
        ClickEvent = CLICK, LoadEvent = LOADED, ValueChangedEvent = VALUECHANGE, InputValueChangedEvent = INPUTVALUECHANGEEVENT
    }

    [ProtoContract]
    public enum WIDGETTYPE
    {
        /// <summary>
        /// Implicit values 0 to 5; 动态组件 reuses NEW_WIDGET's 4.
        /// </summary>
        GLOBALEJS, 
        WIDGET,
        WIDGET_RIGHT_CLICK, 
        COMMON_RIGHT_CLICK,
        NEW_WIDGET,
        WIDGET_SETUP,
        动态组件 = NEW_WIDGET
    }



    [ProtoContract]
    public enum KR_PAGE_CONTENT_SBGTYPE
    {
        透明=0, 颜色, 图片
    }

    [ProtoContract]
    public enum KR_PAGE_CONTENT_SBGIMAGESTYLE
    {
        无,
        居中,
        拉伸,
        平铺
    }



    [ProtoContract]
    public enum SIMDATAType
    {
        /// <summary>
        /// Starts at 1, so the default 0 has no name here; SimDataArgument initialises its field to
        /// SIMDATA.
        /// </summary>
        SIMDATA=1,
        SIMDATAINPIPE

    }
}
