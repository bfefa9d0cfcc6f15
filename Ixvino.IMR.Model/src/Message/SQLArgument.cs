/*
 * Defines the protobuf-net request that carries SQL text for a named database of an upper entity.
 * It adds optional paging, ordering, search, fetch mode, table, primary key, delete list and
 * operation kind. SQLMessage holds the reply.
 */
using ProtoBuf;
using System;

namespace Ixvino.IMR.Model.Message
{
    [ProtoContract]
    public enum FetchTypeEnum
    {
        整体,
        逐行,
        Once = 整体
    }
    public enum OperationTypeEnum
    {
        insert,
        delete,
        update,
        select,
        Insert = insert, Delete = delete, Update = update, Select = select
    }

    [ProtoContract]
    public class SQLArgument
    {
        [ProtoMember(1)]
        public Guid PK_UPPER_ENTITY { get; set; }

        [ProtoMember(2)]
        public string DbName { get; set; }

        [ProtoMember(3)]
        public string SQL { get; set; }

        [ProtoMember(4)]
        public Guid SessionID { get; set; }

        /// <summary>
        /// Both paging values are nullable, so a request can leave paging out entirely instead of
        /// sending 0.
        /// </summary>
        [ProtoMember(5)]
        public int? PageSize { get; set; }

        [ProtoMember(6)]
        public int? CurrentPage { get; set; }

        [ProtoMember(7)]
        public string OrderBy { get; set; }

        [ProtoMember(8)]
        public string OrderByColumn { get; set; }

        [ProtoMember(9)]
        public string SearchWord { get; set; }

        [ProtoMember(10)]
        public string SearchColumn { get; set; }

        /// <summary>
        /// Non-nullable, so an unset fetch type reads as 整体 (0), also named Once.
        /// </summary>
        [ProtoMember(11)]
        public FetchTypeEnum FetchType { get; set; }

        [ProtoMember(12)]
        public String TableName { get; set; }
        
        [ProtoMember(13)]
        public string PrimaryKey { get; set; }

        [ProtoMember(14)]
        public string DeleteArr { get; set; }

        /// <summary>
        /// Nullable, so null means no operation was given. A plain field would default to insert,
        /// which is 0.
        /// </summary>
        [ProtoMember(15)]
        public OperationTypeEnum? OperationType { get; set; }

        [ProtoMember(16)]
        public Guid MessageGuid { get; set; }
    }

    /// <summary>
    /// Has no protobuf attributes. Result is dynamic, so its shape is known only at run time.
    /// </summary>
    public class SQLMessage
    {
        public dynamic Result { get; set; }

        public Exception Ex { get; set; }

        public int? ResultCount { get; set; }

        public Guid Guid { get; set; }

    }
}
