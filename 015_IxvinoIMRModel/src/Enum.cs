using ProtoBuf;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public enum KR_DB_STYPE
    {
        SQLSERVER=0,

        MYSQL,

        SQLITE,

        MONGODB,

        ORACLE
    }


    [ProtoContract]
    public enum KR_POWER_STYPE
    {
        节点=1,
        页面=2,
        混合=3
    }


    [ProtoContract]
    public enum KR_POWER_SGATEGORY
    {
        组织管理权限=1,
        项目管理权限=2,
        自定义权限=3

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
        小时,
        天,
        周,
        月,
    }


    [ProtoContract]
    public enum KR_PROG_STYPE
    {
        无 = 0,
        条件=1,
        周期=2,
        轮询=3,
        JavaScript,
        CSharpScriptNone,
        CSharpScriptCondition,
        CSharpScriptPeriod,
        CSharpScriptPolling,
    }





    [ProtoContract]
    public enum KR_UPPER_ENTITY_STATUS
    {
        待激活=1,
        正常=2,
        异常=3,
        停用=4,
        待延期=5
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


    }

    [ProtoContract]
    public enum KR_VARIABLE_SARCHIVEMODE
    {
        实时,
        累计,

    }

    [ProtoContract]
    public enum KR_VARIABLE_SARCHIVEPERIOD_TYPE
    {
        秒 = 0,
        分钟,
        小时
    }

    [ProtoContract]
    public enum KR_VARIABLE_SVARTYPE
    {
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
        BYTE
    }

    [ProtoContract]
    public enum KR_VARIABLE_SVARCATEGORY
    {
        协议变量=1,
        内部变量,

        报警变量


    }


    [ProtoContract]
    public enum FOLDER_STYPE
    {
        变量,
        页面,
        程序,
        数据库,
        协议变量,
        报警变量,
        内部变量

    }




    [ProtoContract]
    public enum KR_PAGE_SPAGETYPE {
       
            HTML ,
            JSON, 
      
            NEWPAGE=3, 
         
            MOBILEPAGE,

    }

    [ProtoContract]
    public enum KR_PAGE_EVENT_STYPE
    {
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
    
             SRCOLLEVENT
    }

    [ProtoContract]
    public enum WIDGETTYPE
    {
        GLOBALEJS, 
        WIDGET,
        WIDGET_RIGHT_CLICK, 
        COMMON_RIGHT_CLICK,
        NEW_WIDGET,
        WIDGET_SETUP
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
        SIMDATA=1,
        SIMDATAINPIPE

    }
}
